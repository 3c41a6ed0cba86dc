/*
 * Declares the user-interaction contract: leveled messages, prompts with optional secret input,
 * and progress reporting.
 */
namespace BrareRix;

internal interface IUi
{
    bool Interactive { get; }
    void Info(string msg);
    void Warn(string msg);
    void Error(string msg);
    string Ask(string prompt, bool secret);
    void Progress(ProgressSnapshot s);
    void ProgressDone();
}
