/*
 * Holds a group name, two command groups and a name-to-option map for console options; the
 * constructor assigns nothing, and the map starts empty.
 */
using System.Collections.Generic;
using CyreRex.Options;

namespace CyreRex.FutureCode.Options
{
    public class OptionsController : ConsoleCommandGroup
    {
        private string GroupName;
        private ConsoleCommandGroup CommandGroup;
        private ConsoleCommandGroup HelpCommandGroup;
        private Dictionary<string, AOption> Options = new Dictionary<string, AOption>();

        public OptionsController()
        {
        }
    }
}
