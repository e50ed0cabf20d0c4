namespace NorthwindLinqTest.Properties
{
	internal sealed class Settings : System.Configuration.ApplicationSettingsBase
	{
		private static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

		public static Settings Default { get { return defaultInstance; } }

		/// <summary>
		/// Invariant name of Mono's SQLite ADO.NET provider, registered in Mono's machine.config.
		/// </summary>
		[System.Configuration.ApplicationScopedSetting]
		[System.Configuration.DefaultSettingValue("Mono.Data.Sqlite")]
		public string SQLiteProvider { get { return (string)this["SQLiteProvider"]; } }

		/// <summary>
		/// |DataDirectory| is the program's folder, where the build puts Northwind.db.
		/// </summary>
		[System.Configuration.ApplicationScopedSetting]
		[System.Configuration.DefaultSettingValue("Data Source=|DataDirectory|Northwind.db")]
		public string Northwind_SQLiteConnectionString { get { return (string)this["Northwind_SQLiteConnectionString"]; } }
	}
}
