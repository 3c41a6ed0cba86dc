namespace BrareRix;

internal static class Program
{
    private const string Usage = """
        Uso: BrareRix [opcoes] [-- argumentos do jogo]
          --channel NOME      canal de atualizacao (padrao: live)
          --cdn URL           endereco do CDN
          --dir PASTA         pasta do jogo (padrao: a pasta do atualizador)
          --pubkey CHAVE      chave publica do manifesto (SubjectPublicKeyInfo em base64)
          --user U --pass P   credenciais do zalveria-client.ini (ou ZALVERIA_USER/ZALVERIA_PASS)
          --verify            confere todos os arquivos por hash e repara
          --allow-downgrade   aceita um build publicado antes do instalado
          --wait              espera o jogo fechar em vez de sair
          --no-launch         nao inicia o jogo no fim
          --rollback          desfaz a ultima atualizacao
          --help              mostra esta ajuda
        """;

    private static async Task<int> Main(string[] args)
    {
        var ui = new ConsoleUi();
        var o = new UpdaterOptions();
        if (Parse(args, o, ui) is int code) return code;
        using var cts = new CancellationTokenSource();
        // Ctrl+C cancela a execucao sem matar o processo (rollback e lock seguem o caminho normal).
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };
        return await new Updater(o, ui).RunAsync(cts.Token).ConfigureAwait(false);
    }

    /// <summary>Preenche <paramref name="o"/>; devolve o codigo de saida quando nao ha o que rodar (ajuda ou erro).</summary>
    internal static int? Parse(string[] args, UpdaterOptions o, IUi ui)
    {
        for (var i = 0; i < args.Length; i++)
        {
            var a = args[i];
            string Value() => i + 1 < args.Length ? args[++i] : throw new ArgumentException("falta o valor de " + a + ".");
            try
            {
                switch (a)
                {
                    case "--channel": o.Channel = Value(); break;
                    case "--cdn": o.CdnBase = Value(); break;
                    case "--dir": o.InstallDir = Value(); break;
                    case "--pubkey": o.PublicKey = Value(); break;
                    case "--user": o.User = Value(); break;
                    case "--pass": o.Pass = Value(); break;
                    case "--verify": o.Verify = true; break;
                    case "--allow-downgrade": o.AllowDowngrade = true; break;
                    case "--wait": o.Wait = true; break;
                    case "--no-launch": o.NoLaunch = true; break;
                    case "--rollback": o.Rollback = true; break;
                    case "--help": ui.Info(Usage); return 0;
                    case "--": o.GameArgs.AddRange(args[(i + 1)..]); i = args.Length; break;
                    default: throw new ArgumentException("opcao desconhecida: " + a);
                }
            }
            catch (ArgumentException e)
            {
                ui.Error(e.Message);
                ui.Info(Usage);
                return 2;
            }
        }
        o.User ??= Environment.GetEnvironmentVariable("ZALVERIA_USER");
        o.Pass ??= Environment.GetEnvironmentVariable("ZALVERIA_PASS");
        return null;
    }
}
