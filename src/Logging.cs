/*
 * Opens the application's log file for appending, in a fixed folder under local application data,
 * and creates the folder and the file on first use.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Dawn
{
	public static class Logging
	{
		public static StreamWriter CreateLogFile()
		{
			String localAppDataPath;
			String logPath;
			String logFilename;
			FileSecurity fileSecurity;

			localAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
			logPath = Path.Combine(localAppDataPath, "Oculus");

			if (!Directory.Exists(logPath))
			{
				// The new folder is given the access rules read from the local application data
				// folder itself.
				DirectorySecurity directorySecurity = new DirectorySecurity(localAppDataPath, AccessControlSections.All);
				Directory.CreateDirectory(logPath, directorySecurity);
			}

			logFilename = Path.Combine(logPath, "VelviVo.log");
		
			if(!File.Exists(logFilename))
			{
				File.Create(logFilename).Dispose();
				// Only a newly created file gets this rule, which grants read access to any
				// authenticated user. An existing file keeps its current rules.
				var rule = new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), FileSystemRights.Read, AccessControlType.Allow);
				fileSecurity = new FileSecurity(logFilename, AccessControlSections.Access );
				fileSecurity.AddAccessRule(rule);
				File.SetAccessControl(logFilename, fileSecurity);
			}

			return new StreamWriter(logFilename, /* append */ true);
		}
	}
}
