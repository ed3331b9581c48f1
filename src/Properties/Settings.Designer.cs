namespace MFRConfig.Properties
{
	using System.Runtime.CompilerServices;
	using System.Configuration;
	using System.CodeDom.Compiler;
	using System.Diagnostics.CodeAnalysis;
	using System.Globalization;
	using System.Diagnostics;

	[GeneratedCode("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "15.9.0.0"), CompilerGenerated]
	internal sealed class Settings : ApplicationSettingsBase
	{
		private static Settings defaultInstance = (Settings) SettingsBase.Synchronized(new Settings());

		public static Settings Default
		{
			get
			{
				return defaultInstance;
			}
		}

		[UserScopedSetting, DebuggerNonUserCode, DefaultSettingValue("(Default)")]
		public CultureInfo lang
		{
			get
			{
				return (CultureInfo)this["lang"];
			}
			set
			{
				this["lang"] = value;
			}
		}
	}
}
