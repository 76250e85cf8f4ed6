using System;
using System.Diagnostics;
using System.IO;
using System.Xml;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AdminTool.Tests
{
	public class AttachDBTests
	{
		[Fact]
		public void InvalidOptionAndTooFewArgumentsAreRefused()
		{
			Assert.Equal("NO FAILURE INVALID_OPTION", AttachDB("-X", "MSSQLSERVER", "Db"));
			Assert.Equal("NO FAILURE INSUFFICIENT_ARGUMENTS_SUPPLIED", AttachDB("-A", "MSSQLSERVER", "Db"));
		}

		/// <summary>Runs AttachDB.exe with its reply folder last; gives optionok, status and failurereason of the reply.</summary>
		private static string AttachDB(params string[] args)
		{
			string folder = Path.Combine(Path.GetTempPath(), "AttachDBTests");
			Directory.CreateDirectory(folder);
			File.Delete(Path.Combine(folder, "AttachDbReply.xml"));
			Process process = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AttachDB.exe") + "\" \"" + string.Join("\" \"", args) + "\" \"" + folder + "\"") { UseShellExecute = false });
			process.WaitForExit();
			XmlDocument reply = new XmlDocument();
			reply.Load(Path.Combine(folder, "AttachDbReply.xml"));
			XmlElement root = reply.DocumentElement;
			return root["optionok"].InnerText.Trim() + " " + root["status"].InnerText.Trim() + " " + root["failurereason"].InnerText.Trim();
		}
	}
}
