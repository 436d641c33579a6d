// Stands in for the unit: what every HiSLIP session of the unit answers (identity, open, the
// register window), and the reply grammar.
namespace CIUStandIn
{
    using System;
    using System.Globalization;
    using System.Linq;

    internal abstract class Session
    {
        protected Session(Unit unit, string commandBase, uint baseAddress, uint size)
        {
            Unit = unit;
            CommandBase = commandBase;
            BaseAddress = baseAddress;
            Size = size;
        }

        protected Unit Unit { get; }
        protected string CommandBase { get; }
        protected uint BaseAddress { get; }
        protected uint Size { get; }

        /// <summary>
        /// `*IDN?` answer: manufacturer,model,sub-address,serial,revision.
        /// </summary>
        protected abstract string Identity();

        /// <summary>
        /// `:OPEN?` (board = -1) or `:OPEN? n`: true when the session opens.
        /// </summary>
        protected virtual bool Open(int board)
        {
            return true;
        }

        /// <summary>
        /// Every other request, with the command base stripped (`:MEM:RD? 0,4`), its arguments
        /// and the binary block; returns the reply (null: no reply or SCPI error).
        /// </summary>
        protected abstract string Command(string verb, string[] args, byte[] block);

        public string Handle(string text, byte[] block)
        {
            if (text.StartsWith("*IDN?"))
            {
                return Identity();
            }
            if (text.StartsWith("*"))
            {
                return null;
            }
            string command = text.StartsWith(CommandBase + ":") ? text.Substring(CommandBase.Length) : text;
            int space = command.IndexOf(' ');
            string verb = space < 0 ? command : command.Substring(0, space);
            string[] args = space < 0 ? new string[0] : command.Substring(space + 1).Split(',').Select(a => a.Trim()).Where(a => a.Length > 0).ToArray();
            switch (verb.ToUpperInvariant())
            {
                case ":OPEN?":
                    return Open(args.Length > 0 ? int.Parse(args[0]) : -1) ? "0" : "1";
                case ":INFO:BASE?":
                    return Value(BaseAddress);
                case ":INFO:SIZE?":
                    return Value(Size);
                default:
                    return Command(verb, args, block);
            }
        }

        internal static string Value(long value)
        {
            return "0," + value.ToString(CultureInfo.InvariantCulture);
        }

        protected static string Hex(byte[] data)
        {
            return "0," + string.Concat(data.Select(b => b.ToString("X2")));
        }

        internal static uint Number(string text)
        {
            text = text.Trim().Trim('"');
            return text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                ? uint.Parse(text.Substring(2), NumberStyles.HexNumber)
                : (uint)long.Parse(text, CultureInfo.InvariantCulture);
        }
    }
}
