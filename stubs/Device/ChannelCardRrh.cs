// Stands in for the channel card's RRH side: the head modem verbs (`:MODEM:RD?|WR?|WAIT?`) and
// `RRH<n>:CALFile:READ?` (which arrives without the command base).
namespace CIUStandIn
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;

    internal partial class ChannelCardSession
    {
        private static readonly Regex CalibrationFileRead = new Regex(@"^RRH([12]):CALF(ILE)?:READ\?$");

        /// <summary>
        /// An RRH verb for a card, or null when the verb is not one of them. A head that is not
        /// powered (head register bit 0) answers none of them (SCPI error).
        /// </summary>
        private string RrhCommand(ChannelCard card, string verb, string[] args, byte[] block)
        {
            string upper = verb.ToUpperInvariant();
            int head;
            switch (upper)
            {
                case ":MODEM:RD?":
                case ":MODEM:WR?":
                case ":MODEM:WAIT?":
                    if (args.Length < 3 || (head = (int)Number(args[0])) > 1 || !card.HeadPowered(Head(head)))
                    {
                        return "1";
                    }
                    break;
                default:
                    Match match = CalibrationFileRead.Match(upper);
                    if (!match.Success)
                    {
                        return null;
                    }
                    head = match.Groups[1].Value[0] - '1';
                    return card.HeadPowered(Head(head)) ? CalibrationFile(card.CalibrationCopies[head], args) : "1";
            }
            HeadModem modem = card.Modems[head];
            int register = (int)Number(args[1]);
            switch (upper)
            {
                case ":MODEM:RD?":
                    return Hex(modem.Read(register, (int)Number(args[2])));
                case ":MODEM:WR?":
                    if (block != null)
                    {
                        modem.Write(register, Take(block, Number(args[2])));
                    }
                    return "0";
                default:
                    return Value(modem.Wait(Number(args[1]) != 0, (int)Number(args[2])));
            }
        }

        private static uint Head(int head)
        {
            return head == 0 ? ChannelCard.HeadA : ChannelCard.HeadB;
        }

        /// <summary>
        /// `RRHn:CALFile:READ? offset, "uri"[, "checksum"]` starts a copy; without arguments it
        /// asks for the status text.
        /// </summary>
        private static string CalibrationFile(HeadCalibrationCopy copy, string[] args)
        {
            if (args.Length == 0)
            {
                return "0," + copy.Status;
            }
            List<string> texts = Quoted(string.Join(",", args.Skip(1)));
            if (texts.Count < 1 || texts.Count > 2)
            {
                return "1";
            }
            copy.Start(Number(args[0]), texts[0], texts.Count > 1 ? texts[1] : null);
            return "0";
        }

        /// <summary>
        /// The SCPI quoted strings in a text ("" inside one stands for ").
        /// </summary>
        private static List<string> Quoted(string text)
        {
            var texts = new List<string>();
            for (int i = text.IndexOf('"'); i >= 0 && i < text.Length; i = text.IndexOf('"', System.Math.Min(i + 1, text.Length)))
            {
                var value = new StringBuilder();
                for (i++; i < text.Length; i++)
                {
                    if (text[i] == '"')
                    {
                        if (i + 1 < text.Length && text[i + 1] == '"')
                        {
                            value.Append('"');
                            i++;
                            continue;
                        }
                        break;
                    }
                    value.Append(text[i]);
                }
                texts.Add(value.ToString());
            }
            return texts;
        }
    }
}
