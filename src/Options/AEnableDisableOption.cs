/*
 * Base for on/off console options. It keeps a state and calls the subclass's EnableInternal or
 * DisableInternal only when that state actually changes. The console command accepts exactly one
 * argument, which is parsed into the state. The current value is reported as the state's name in
 * lower case.
 */
using System;
using CyreRex.Utilities;
using static CyreRex.ConsoleOptions;

namespace CyreRex.Options
{
    public abstract class AEnableDisableOption : AOption
	{
		public enum EnableDisableOption
		{
			/// <summary>
			/// Off/Disable and On/Enable share values, so either name parses to the same state.
			/// </summary>
			Off, Disable = Off,
			On,  Enable = On
		}
		private EnableDisableOption EnableState = EnableDisableOption.Off;

        protected AEnableDisableOption() : base()
        {
        }

        protected abstract void EnableInternal();
		protected abstract void DisableInternal();

		/// <summary>
		/// Values other than On and Off are ignored.
		/// </summary>
		public void SetEnableState(ModOptions.EnableOption state)
		{
			switch(state)
			{
				case ModOptions.EnableOption.On:
					Enable();
					break;

				case ModOptions.EnableOption.Off:
					Disable();
					break;
			}
		}

		public EnableDisableOption GetEnableState() { return EnableState; }
		public void SetEnableState(EnableDisableOption state)
		{
			if (EnableState != state)
			{
				if (state == EnableDisableOption.On)
				{
					Enable();
				}
				else if (state == EnableDisableOption.Off)
				{
					Disable();
				}
			}
		}

		public bool IsEnabled()
		{
			return (EnableState == EnableDisableOption.On);
		}
		
		public void Enable()
		{
			// The state changes before EnableInternal runs, so a repeated Enable call made from
			// inside it is a no-op.
			if (EnableState == EnableDisableOption.Off)
			{
				EnableState = EnableDisableOption.On;
				EnableInternal();
			}
		}

		public void Disable()
		{
			if (EnableState == EnableDisableOption.On)
			{
				EnableState = EnableDisableOption.Off;
				DisableInternal();
			}
		}
		
		public sealed override string GetValue()
		{
			return EnableState.ToString().ToLower();
		}
		
		public sealed override void ExecuteFromCommand(string[] args)
		{
			if (args == null || args.Length == 0)
			{
				WriteToConsole("Error: No values specified!");
				return;
			}
			else if (args.Length > 1)
			{
				WriteToConsole("Error: Too many values specified!");
				return;
			}

			// A failed parse leaves the state unchanged and reports an error.
			if (EnumHelpers.TryToEnum(args[0], out EnableDisableOption Result, true))
			{
				SetEnableState(Result);
				WriteToConsole("'" + GetOptionName() + "' successfully set to: " + EnableState.ToString());
			}
			else
			{
				WriteToConsole("Error: Bad value specified!");
			}
		}

		public sealed override void HelpFromCommand(string[] args)
		{
			WriteToConsole("-----");
			WriteToConsole("'" + GetOptionName() + "': " + GetOptionDescriptionBasic());
			// Prints an empty line when there is no help text.
			WriteToConsole(GetHelpOptionDescription() ?? "");
			WriteToConsole("Current value: " + GetValue());
		}
	}
}
