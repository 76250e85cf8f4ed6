/*
 * Runs AttachDB.exe as a separate mono process for each call. The arguments are an option, a
 * service name, optional .mdf and .ldf paths, a database name and, last, the reply folder. Each
 * call reads AttachDbReply.xml back and reduces it to "optionok status failurereason". Database
 * and file names carry the Run suffix, so repeated runs do not collide with databases left
 * attached by earlier runs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Xml;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AdminTool.Tests
{
	/// <summary>Runs AttachDB.exe as a process against the stand-ins (. stubs/start.sh).</summary>
	public class AttachDBTests
	{
		/// <summary>
		/// Start ticks of this run, shared by every test in it.
		/// </summary>
		private static readonly string Run = DateTime.Now.Ticks.ToString();

		[Fact]
		public void AttachThenQueryThroughNamedInstanceGivesTheMdfPath()
		{
			string[] files = Files("Attached");
			Assert.Equal("YES SUCCESS", AttachDB("-A", "MSSQLSERVER", files[0], files[1], "Attached" + Run));
			// The query also accepts the "/Q" form and the named instance MSSQL$AOS, and it
			// replies with the .mdf path.
			Assert.Equal("YES " + files[0], AttachDB("/Q", "MSSQL$AOS", "Attached" + Run));
		}

		[Fact]
		public void DetachRemovesTheDatabase()
		{
			string[] files = Files("Detached");
			AttachDB("-A", "MSSQLSERVER", files[0], files[1], "Detached" + Run);
			Assert.Equal("YES SUCCESS", AttachDB("-D", "MSSQLSERVER", "Detached" + Run));
			Assert.Equal("YES FAILURE DATABASE_Detached" + Run + "_DOES NOT EXIST", AttachDB("-Q", "MSSQLSERVER", "Detached" + Run));
		}

		[Fact]
		public void DetachAndAttachAgainUsesTheNewFiles()
		{
			string[] files = Files("Moved"), newFiles = Files("MovedNew");
			AttachDB("-A", "MSSQLSERVER", files[0], files[1], "Moved" + Run);
			// -DA detaches the database and attaches it again from the new files.
			Assert.Equal("YES SUCCESS", AttachDB("-DA", "MSSQLSERVER", newFiles[0], newFiles[1], "Moved" + Run));
			Assert.Equal("YES " + newFiles[0], AttachDB("-Q", "MSSQLSERVER", "Moved" + Run));
		}

		[Fact]
		public void ServerAndServiceRefusalsAreFailures()
		{
			string[] files = Files("Refused"), other = Files("RefusedOther");
			string name = "Refused" + Run, missing = "Missing" + Run;
			AttachDB("-A", "MSSQLSERVER", files[0], files[1], name);
			Assert.Equal("YES FAILURE DATABASE_" + name + "_ALREADY_EXISTS", AttachDB("-A", "MSSQLSERVER", other[0], other[1], name));
			// An .mdf already used by an attached database is refused even under a new database
			// name.
			Assert.Equal("YES FAILURE Selected MDF file is already being used by another database.", AttachDB("-A", "MSSQLSERVER", files[0], other[1], missing));
			Assert.Equal("YES FAILURE Selected MDF file is already being used by another database.", AttachDB("-DA", "MSSQLSERVER", files[0], files[1], name));
			Assert.Equal("YES FAILURE DATABASE_" + missing + "_DOES NOT EXIST", AttachDB("-D", "MSSQLSERVER", missing));
			Assert.Equal("YES FAILURE DATABASE_" + missing + "_DOES NOT EXIST", AttachDB("-DA", "MSSQLSERVER", other[0], other[1], missing));
			// Passing the .ldf where the .mdf belongs fails with SUPPLY_MDF_FILE_PATH. "SQLSERVER"
			// is rejected as a service name, and MSSQL$NONE is not among the listed services.
			Assert.Equal("YES FAILURE SUPPLY_MDF_FILE_PATH", AttachDB("-A", "MSSQLSERVER", other[1], other[1], missing));
			Assert.Equal("YES FAILURE MDF_FILE_NOT_FOUND", AttachDB("-A", "MSSQLSERVER", other[0] + "x.mdf", other[1], missing));
			Assert.Equal("YES FAILURE INVALID_SERVICE_NAME", AttachDB("-A", "SQLSERVER", other[0], other[1], missing));
			Assert.Equal("YES FAILURE SPECIFIED_SERVICE_NOT_FOUND", AttachDB("-A", "MSSQL$NONE", other[0], other[1], missing));
		}
		[Fact]
		public void InvalidOptionAndTooFewArgumentsAreRefused()
		{
			// optionok is NO both for an unknown option and for -A given only a database name.
			Assert.Equal("NO FAILURE INVALID_OPTION", AttachDB("-X", "MSSQLSERVER", "Db"));
			Assert.Equal("NO FAILURE INSUFFICIENT_ARGUMENTS_SUPPLIED", AttachDB("-A", "MSSQLSERVER", "Db"));
		}

		/// <summary>Makes an .mdf and an .ldf file with the given name; gives their full paths.</summary>
		private static string[] Files(string name)
		{
			string[] files = { Path.Combine(Path.GetTempPath(), name + Run + ".mdf"), Path.Combine(Path.GetTempPath(), name + Run + ".ldf") };
			// Each file holds its own name, so files made for different tests differ.
			File.WriteAllText(files[0], name);
			File.WriteAllText(files[1], name);
			return files;
		}

		/// <summary>Runs AttachDB.exe with its reply folder last; gives optionok, status and failurereason of the reply.</summary>
		private static string AttachDB(params string[] args)
		{
			string folder = Path.Combine(Path.GetTempPath(), "AttachDBTests");
			Directory.CreateDirectory(folder);
			// Deleting the old reply first means a run that writes none makes Load throw instead
			// of reading a stale reply.
			File.Delete(Path.Combine(folder, "AttachDbReply.xml"));
			Process process = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AttachDB.exe") + "\" \"" + string.Join("\" \"", args) + "\" \"" + folder + "\"") { UseShellExecute = false });
			process.WaitForExit();
			XmlDocument reply = new XmlDocument();
			reply.Load(Path.Combine(folder, "AttachDbReply.xml"));
			XmlElement root = reply.DocumentElement;
			// The outer Trim drops the trailing space when the reason is empty, which gives "YES
			// SUCCESS".
			return (root["optionok"].InnerText + " " + root["status"].InnerText + " " + root["failurereason"].InnerText.Trim()).Trim();
		}
	}
}
