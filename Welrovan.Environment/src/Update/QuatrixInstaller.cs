/*
 * Base for installing a downloaded MSI package silently and removing it afterwards. A subclass
 * sets MsiPackege, Install runs the package, and Dispose deletes the file.
 */
using System;
using System.Diagnostics;
using System.IO;
using Welrovan.Environment.Messages;

namespace Welrovan.Environment.Update
{
    public abstract class QuatrixInstaller : IDisposable
    {
       	public string MsiPackege { get; protected set; }
		
		public virtual void Install()
		{
			if(string.IsNullOrWhiteSpace(MsiPackege) || !File.Exists(MsiPackege))
				throw new QuatrixUpdateException(Error.update_file_doesnt_exists, QuatrixUpdateException.UPDATE_FILE_DOESNT_EXISTS);
			
			// msiexec installs the package with /i and shows no UI because of /qn; the runas verb
			// asks for elevation.
			var info = new ProcessStartInfo("msiexec", string.Format("/i \"{0}\" /qn", MsiPackege));
			info.Verb = "runas";
						
			using (var process = new Process())
			{
				process.StartInfo = info;
				process.Start();
				
				do 
				{
					process.WaitForExit();
				}while (!process.HasExited);
				
				// A nonzero msiexec exit code becomes an update exception that carries that code.
				if( process.ExitCode != 0 )
					throw new QuatrixUpdateException(string.Format(Error.install_error, process.ExitCode), QuatrixUpdateException.INSTALL_ERROR);
			}
		}
				
				
		public void Dispose()
		{
			if (File.Exists(MsiPackege))
				File.Delete(MsiPackege);
		}
    }
}
