/*
 * Console option contract: subclasses supply name, descriptions, current value, and command and
 * help handlers, while WriteToConsole logs to the ETGMod console.
 */
namespace CyreRex.Options
{
	public abstract class AOption
	{
		public abstract string GetOptionName();
		public abstract string GetOptionDescriptionBasic();
		public abstract string GetHelpOptionDescription();
		public abstract string GetValue();
		public abstract void ExecuteFromCommand(string[] args);
		public abstract void HelpFromCommand(string[] args);
		protected void WriteToConsole(string msg) { ETGModConsole.Log(msg, false); }

        protected AOption()
        {
        }
    }
}
