// Stand-in for NetIrc2.Parsing.IrcValidation: the rules a statement must follow to be sent or accepted.
using System.Linq;

namespace NetIrc2.Parsing
{
    public static class IrcValidation
    {
        internal static bool ValidateStatement(IrcStatement statement, out string errorMessage)
        {
            errorMessage = null;
            IrcString command = statement.Command;
            bool letters = command != null && command.Length > 0 && Enumerable.Range(0, command.Length).All(i => char.IsAsciiLetter((char)command[i]));
            bool numeric = command != null && command.Length == 3 && Enumerable.Range(0, 3).All(i => char.IsAsciiDigit((char)command[i]));
            if (!letters && !numeric)
                errorMessage = "The command must be letters or a three-digit number.";
            else if (statement.Parameters.Count > 15)
                errorMessage = "A statement has at most 15 parameters.";
            for (int p = 0; p < statement.Parameters.Count && errorMessage == null; p++)
            {
                IrcString param = statement.Parameters[p];
                if (param == null)
                    errorMessage = "A parameter is null.";
                else if (Enumerable.Range(0, param.Length).Any(i => param[i] == 0 || param[i] == 13 || param[i] == 10))
                    errorMessage = "A parameter contains NUL, CR or LF.";
                else if (p < statement.Parameters.Count - 1 && (param.Length == 0 || param[0] == ':' || Enumerable.Range(0, param.Length).Any(i => param[i] == ' ')))
                    errorMessage = "Only the last parameter may be empty, start with ':' or contain spaces.";
            }
            return errorMessage == null;
        }
    }
}
