/*
 * Builds the per-user folder and file paths the program uses, nesting Welrovan, then Quatrix, then
 * Outlook plugin or Drive under the roaming application data folder. It also stores, loads and
 * deletes the serialized QApi session file. Properties named Variable keep a literal environment
 * variable token such as %AppData% in the path instead of resolving it, so the string holds for
 * any user; Functions.SaveData expands such tokens before writing. The Drive sync folder sits
 * under the user profile instead.
 */
namespace Welrovan.Environment
{
    using System;
    using System.IO;

    using Welrovan.Quatrix;
    using Welrovan.Quatrix.Diagnostics;


    public static class Local
	{
		public static string FolderName
		{
			get
			{
				return "Welrovan";
			}
		}
		
		public static string FolderPath
		{
			get
			{
				return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), FolderName);
			}
		}
		
		public static class Quatrix
		{
			public static string FolderName
			{
				get
				{
					return "Quatrix";
				}
			}
			
			public static string FolderPath
			{
				get
				{
					return Path.Combine(Local.FolderPath, FolderName);
				}
			}

          public static  string DataName
		{
			get
			{
				return "api.s.dat";
			}
		}

          public static  string DataFullPath
		{
			get
			{
				return Path.Combine(FolderPath, DataName);
			}
		}

			
            /// <summary>
            /// Names the same file as DataFullPath, but rooted at the unexpanded %AppData% token.
            /// </summary>
            public static string VariableDataFullPath
		{
			get
			{
				return Path.Combine(VariableFolder, DataName);
			}
		}
			
			
			public static string VariableFolder
			{
				get
				{
					return Path.Combine("%AppData%", Local.FolderName, FolderName);
				}
			}
			
			public static void ClearSession()
			{
				if (File.Exists(DataFullPath))
				{
					File.Delete(DataFullPath);
				}
			}
						
			/// <summary>
			/// Null is rejected with an exception here because Functions.SaveData would treat null
			/// as a request to delete the session file.
			/// </summary>
			public static bool SaveSession(QApi session)
			{
				if (session == null)
				{
					throw new NullReferenceException();
				}
							
				return Functions.SaveData(session, DataFullPath);
			}
			
			/// <summary>
			/// Returns null when the file is missing or empty, and also when reading fails; a
			/// failure is logged instead of thrown.
			/// </summary>
			public static QApi LoadSession()
			{
				QApi api = null;
				try
				{
					api = Functions.LoadData<QApi>(DataFullPath);
				}
				catch (Exception e)
				{
					Logger.GetInstance().Error("welrovan-environment", e);
				}
				return api;
			}
			
			
			public static class Outlook
			{
				public static string FolderName
				{
					get
					{
						return "Outlook plugin";
					}
				}
				
				public static string FolderPath
				{
					get
					{
						return Path.Combine(Quatrix.FolderPath, FolderName);
					}
				}
				
				public static string VariableFolder
				{
					get
					{
						return System.IO.Path.Combine(Quatrix.VariableFolder, FolderName);
					}
				}
				
				/// <summary>
				/// Joins the given parent with Welrovan, Quatrix and Outlook plugin in that order,
				/// mirroring FolderPath under a root the caller chooses.
				/// </summary>
				public static string PathCombine(string parent)
				{
					return System.IO.Path.Combine(parent, Local.FolderName, Quatrix.FolderName, FolderName);
				}
			} // Outlook
			
			
			public static class Drive
			{
				public static string FolderName
				{
					get
					{
						return "Drive";
					}
				}

				public static string FolderPath
				{
					get
					{
						return Path.Combine(Quatrix.FolderPath, FolderName);
					}
				}

				public static string SyncFolderName
				{
					get
					{
						return "Quatrix Drive";
					}
				}

				public static string SyncFolderPath
				{
					get
					{
						return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), SyncFolderName);
					}
				}

				public static string DataName
				{
					get
					{
						return "qxdbstr";
					}
				}

				public static string DataPath
				{
					get
					{
						return Path.Combine(Drive.FolderPath, DataName);
					}
				}

				public static string SettingName
				{
					get
					{
						return "qxdrconf";
					}
				}

				public static string SettingPath
				{
					get
					{
						return Path.Combine(Drive.FolderPath, SettingName);
					}
				}

				/// <summary>
				/// Unexpanded form of SyncFolderPath, built from the %USERPROFILE% token and
				/// Quatrix Drive.
				/// </summary>
				public static string VariableSyncFolder
				{
					get
					{
						return Path.Combine("%USERPROFILE%", SyncFolderName);
					}
				}
			} // Drive
		} // Quatrix
	} // Local
}
