/*
 * Entry point that builds the root command from the backup, export, restore and import subcommands
 * and hands the arguments to System.CommandLine. It customizes help so that each command's options
 * are split into a general section and a CSV section, starting at the first option with the
 * --delimiter alias. Exceptions thrown while the commands are being set up are printed to standard
 * error and mapped to the unexpected-exception exit code.
 */
using System;
using System.Linq;
using System.CommandLine;
using System.CommandLine.Builder;
using System.CommandLine.Help;
using System.CommandLine.Parsing;
using System.Text;
using System.Threading.Tasks;
using LanlaNia.BackupRestore;

namespace LanlaNia.Commands
{
    class Program
    {
        static Task<int> Main(string[] args)
        {
            try
            {
                // The code-pages provider must be registered before any parsing, so that
                // --encoding can name legacy code pages that .NET does not provide by default.
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                // The banner is printed for an empty command line and for every command except
                // export, so nothing precedes export's own output.
                if (args.Length < 1 || args[0] != "export")
                {
                    Console.WriteLine(Utilities.GetBanner(typeof(Program)));
                    Console.WriteLine();
                }
                var rootCommand = new RootCommand("Utilities to transfer the data from and to the database via REST API");
                rootCommand.AddCommand(BackupCommand.Setup());
                rootCommand.AddCommand(ExportCommand.Setup());
                rootCommand.AddCommand(RestoreCommand.Setup());
                rootCommand.AddCommand(ImportCommand.Setup());
                var parser = new CommandLineBuilder(rootCommand)
                    .UseDefaults()
                    .UseHelp(ctx =>
                        ctx.HelpBuilder.CustomizeLayout(context =>
                        {
                            // If the default layout has no options section, or the command has no
                            // --delimiter option, the stock layout is returned unchanged.
                            var options = HelpBuilder.Default.OptionsSection();
                            var layout = HelpBuilder.Default.GetLayout().ToArray();
                            int index = Array.FindIndex(layout, s => s == options);
                            if (index < 0)
                                return layout;

                            // Options are listed in the order they were added, so everything
                            // before --delimiter goes under "Options:", including hidden ones,
                            // because only the CSV rows are filtered.
                            var preCsv = context.Command.Options
                                .TakeWhile(o => !o.HasAlias("--delimiter"))
                                .Select(o => context.HelpBuilder.GetTwoColumnRow(o, context))
                                .ToList();
                            // Starts at --delimiter and skips hidden options such as
                            // --uploadBatchSize.
                            var csvRows = context.Command.Options
                                .SkipWhile(o => !o.HasAlias("--delimiter")).Where(o => !o.IsHidden)
                                .Select(o => context.HelpBuilder.GetTwoColumnRow(o, context))
                                .ToList();
                            if (csvRows.Count == 0)
                                return layout;

                            // Replaces only the options section in place; the other layout
                            // sections keep their default order.
                            layout[index] = c =>
                            {
                                c.Output.WriteLine("Options:");
                                c.HelpBuilder.WriteColumns(preCsv, c);
                                c.Output.WriteLine("");
                                c.Output.WriteLine("CSV Options:");
                                c.HelpBuilder.WriteColumns(csvRows, c);
                            };
                            return layout;
                        }))
                    .Build();

                // The task is returned without being awaited, so this try only catches exceptions
                // thrown synchronously; faults in the command handlers surface through the
                // returned task.
                return parser.InvokeAsync(args);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return Task.FromResult((int)ExitCode.UnexpectedException);
            }
        }
    }
}
