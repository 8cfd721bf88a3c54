using System;
using System.CommandLine;
using System.CommandLine.Invocation;
using System.Linq;

namespace CALRIVIO.Parsers.Context
{
    /// <summary>The options of a command, as the handler reads them.</summary>
    public class HandlerArgs<T>
    {
        private readonly InvocationContext Context;
        public readonly T Opts;

        public HandlerArgs(InvocationContext context, T opts)
        {
            Context = context;
            Opts = opts;
        }

        public TV Get<TV>(Option<TV> option) => Context.ParseResult.GetValueForOption(option);
    }

    public static class CommandLineExtensions
    {
        /// <summary>Adds every option that the properties of opts (an anonymous object) hold.</summary>
        public static RootCommand AddOptions<T>(this RootCommand command, T opts)
        {
            foreach (var option in typeof(T).GetProperties().Select(x => x.GetValue(opts)).OfType<Option>())
                command.AddOption(option);
            return command;
        }

        /// <summary>Sets the handler; what it returns is the exit code.</summary>
        public static RootCommand SetHandlerDict<T>(this RootCommand command, Func<HandlerArgs<T>, int> handler, T opts)
        {
            command.SetHandler(context => { context.ExitCode = handler(new HandlerArgs<T>(context, opts)); });
            return command;
        }
    }
}
