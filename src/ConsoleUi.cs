/*
 * Terminal implementation of IUi that prints messages, reads prompts and draws update progress. On
 * a terminal, Progress keeps redrawing one line with a carriage return and sets _onProgressLine.
 * Every other output call first runs EndLine, so its text starts on a fresh line instead of after
 * the bar. When stdout is redirected, progress becomes ordinary lines, throttled by time.
 */
namespace BrareRix;

/// <summary>Interface de terminal. Console.OutputEncoding = UTF-8 sem BOM.</summary>
internal sealed class ConsoleUi : IUi
{
    private long _lastPrint;
    private bool _onProgressLine;

    public bool Interactive => !Console.IsInputRedirected && !Console.IsOutputRedirected;
    /// <summary>
    /// Read once at construction, while Interactive re-checks redirection on every access.
    /// </summary>
    private readonly bool _redirected = Console.IsOutputRedirected;

    public ConsoleUi()
    {
        // Setting the encoding can throw on some hosts; the error is ignored and the default
        // encoding stays.
        try { Console.OutputEncoding = new System.Text.UTF8Encoding(false); } catch { }
    }

    private void EndLine()
    {
        if (_onProgressLine) { Console.WriteLine(); _onProgressLine = false; }
    }

    public void Info(string msg) { EndLine(); Console.WriteLine(msg); }
    public void Warn(string msg) { EndLine(); Console.WriteLine("AVISO: " + msg); }
    public void Error(string msg) { EndLine(); Console.Error.WriteLine("ERRO: " + msg); }

    public string? Ask(string prompt, bool secret)
    {
        // Returns null when there is no usable terminal, so callers can tell "no answer possible"
        // apart from an empty answer.
        if (!Interactive) return null;
        EndLine();
        Console.Write(prompt);
        if (!secret) return Console.ReadLine();
        var sb = new System.Text.StringBuilder();
        while (true)
        {
            var k = Console.ReadKey(intercept: true);
            if (k.Key == ConsoleKey.Enter) break;
            // Keys are intercepted and not echoed, so Backspace only trims the buffer.
            if (k.Key == ConsoleKey.Backspace) { if (sb.Length > 0) sb.Length--; continue; }
            // Keys with no character, such as arrows, report '\0' and are dropped.
            if (k.KeyChar != '\0') sb.Append(k.KeyChar);
        }
        Console.WriteLine();
        return sb.ToString();
    }

    public void Progress(ProgressSnapshot s)
    {
        var line = Fmt.Line(s);
        if (_redirected)
        {
            // stdout não-TTY: ~1 linha a cada 3 s.
            var now = Environment.TickCount64;
            // Environment.TickCount64 is in milliseconds, so this prints at most once per 3000 ms.
            if (now - _lastPrint < 3000) return;
            _lastPrint = now;
            Console.WriteLine(line);
        }
        else
        {
            // Padding to at least 100 characters overwrites what is left of a longer previous
            // line.
            Console.Write("\r" + line.PadRight(Math.Max(line.Length, 100)));
            _onProgressLine = true;
        }
    }

    public void ProgressDone()
    {
        EndLine();
    }
}
