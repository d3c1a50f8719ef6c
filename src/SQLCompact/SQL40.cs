/*
 * Registers the SQL Server Compact provider factory in the process's in-memory system.data
 * configuration table, and adjusts a storage path for a 32-bit process on 64-bit Windows.
 * Initialize edits the DbProviderFactories rows so later lookups by invariant name find the CE
 * factory type. EnsureStoragePath maps system32 folders to SysWOW64 and creates each missing
 * folder along the way.
 */
using System;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;


using Brarovo.Front.Api;

namespace SQLCompact
{
	class SQL40
	{
		public static void Initialize()
		{
			try
			{
				#region	Register provider

				const string providerName = "Microsoft SQL Server Compact Data Provider 4.0";
				const string providerInvariant = "System.Data.SqlServerCe.3.5";
				const string providerDescription = ".NET Framework Data Provider for Microsoft SQL Server Compact";
				const string providerType = "System.Data.SqlServerCe.SqlCeProviderFactory, System.Data.SqlServerCe, Version=4.0.0.0, Culture=neutral, PublicKeyToken=89845dcd8080cc91";

				// Get the DbProviderFactories section
				DataSet ds = ConfigurationManager.GetSection("system.data") as DataSet;

				if (ds != null && ds.Tables.Count > 0)
				{
					// Get the DbProviderFactory table
					var dt = ds.Tables[0];

					// Remove a previously registered DB provider
					foreach (DataRow dataRow in dt.Rows)
					{
						// Only the first matching row is removed, and the break ends the foreach
						// right after it so the loop never continues over a changed Rows
						// collection.
						if (dataRow["InvariantName"] as string == providerInvariant)
						{
							dt.Rows.Remove(dataRow); break;
						}
					}
					// Add the entry for the CE provider in the table
					dt.Rows.Add(new object[] { providerName, providerDescription, providerInvariant, providerType });
				}
				#endregion

				PluginContext.Log.Info("Microsoft SQL Server Compact Data Provider 4.0 connected");
			}
			catch (ConstraintException)
			{
				// A ConstraintException, such as a duplicate key when the row is added, is logged
				// instead of rethrown; any other exception reaches the caller.
				PluginContext.Log.Info("Microsoft SQL Server Compact Data Provider 4.0 not connected");
			}
		}

		public static string EnsureStoragePath( string storagePath )
		{
			// Paths are returned unchanged unless the OS is 64-bit and the process is 32-bit.
			if( !Environment.Is64BitOperatingSystem || Environment.Is64BitProcess )
				return storagePath;

			// Each segment equal to system32 in any letter case becomes SysWOW64; for example,
			// C:\Windows\System32\data splits into C:, Windows, SysWOW64, data.
			var parts = storagePath.Split( Path.DirectorySeparatorChar ).Select( s => s.ToLower() == "system32" ? "SysWOW64" : s ).ToArray();
			if( !parts.Contains( "SysWOW64" ) )
				return storagePath;

			var folder = string.Empty;
			var first = true;
			foreach( var part in parts )
			{
				// The first segment, such as C:, gets a separator inserted at index 2, so
				// Path.Combine treats it as the drive root C:\. That segment must have at least
				// two characters or Insert throws. Each later prefix, such as C:\Windows and then
				// C:\Windows\SysWOW64, is created if it is missing.
				folder = Path.Combine( folder, first ? part.Insert( 2, Path.DirectorySeparatorChar.ToString() ) : part );
				if( first ) first = false;

				if( !Directory.Exists( folder ) )
				{
					PluginContext.Log.InfoFormat( "Creating '{0}'", folder );
					Directory.CreateDirectory( folder );
				}
			}

			return string.Join( Path.DirectorySeparatorChar.ToString(), parts );
		}
	}
}
