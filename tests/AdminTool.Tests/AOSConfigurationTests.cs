/*
 * Drives the AOS configuration window end to end. Before each test the constructor rewrites
 * DataAccess.config with a SQL Server login to localhost/master and PurgeSettings.xml with 7 days.
 * Show then opens a new Form1, runs the test's steps on it and collects the text of every message
 * box that its timer closes. Assertions compare Fields, a space-joined snapshot of the window, and
 * ReadConfig, the stored values in document order, against expected strings. The tests share files
 * in the program folder and the temporary lock file, so they depend on the suite running one test
 * at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using AOSConfiguration;
using Xunit;

namespace AdminTool.Tests
{
	/// <summary>Drives Form1 as the program creates it, against the SQL Server stand-in (. stubs/start.sh).</summary>
	public class AOSConfigurationTests
	{
		private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;

		/// <summary>
		/// xUnit creates a new instance for each test, so every test starts from these same saved
		/// settings whatever an earlier test stored.
		/// </summary>
		public AOSConfigurationTests()
		{
			WriteConfig("localhost", "master", "sa", "sa", "false");
			File.WriteAllText(Path.Combine(Bin, "PurgeSettings.xml"), "<DaysForPurge>7</DaysForPurge>");
		}

		[Fact]
		public void OpenShowsConfigPurgeDaysAndCaptionsOfTheCulture()
		{
			// BaseForm reads CurrentCulture, so switching the thread to fr-FR selects this file.
			// It has no entry for label1's key, so that label keeps its designer caption
			// "Database". The finally block restores the culture and deletes the file so that
			// other tests see the default captions.
			File.WriteAllText(Path.Combine(Bin, "strings.fr-FR.xml"), "<strings><Server>Serveur</Server><msgAOSDB>Configuration AOS</msgAOSDB></strings>");
			CultureInfo culture = Thread.CurrentThread.CurrentCulture;
			Thread.CurrentThread.CurrentCulture = new CultureInfo("fr-FR");
			try
			{
				Assert.Empty(Show(form =>
				{
					Assert.Equal("Configuration AOS", form.Text);
					Assert.Equal("Serveur", Get<Label>(form, "label2").Text);
					Assert.Equal("Database", Get<Label>(form, "label1").Text);
					// The Windows-authentication flag shows as "False" here because string.Join
					// formats the bool, while the config stores it as "false".
					Assert.Equal("localhost master sa sa False 7", Fields(form));
					Assert.Equal('*', Get<TextBox>(form, "txtPwd").PasswordChar);
				}));
			}
			finally
			{
				Thread.CurrentThread.CurrentCulture = culture;
				File.Delete(Path.Combine(Bin, "strings.fr-FR.xml"));
			}
		}

		[Fact]
		public void SwitchingAuthenticationClearsAndEnablesUserAndPassword()
		{
			Show(form =>
			{
				Get<RadioButton>(form, "radTrust").Checked = true;
				// Choosing trusted authentication empties user and password, which leaves three
				// spaces between "master" and "True".
				Assert.Equal("localhost master   True 7", Fields(form));
				Assert.False(Get<TextBox>(form, "txtUserName").Enabled || Get<TextBox>(form, "txtPwd").Enabled);
				Get<RadioButton>(form, "radSql").Checked = true;
				Assert.True(Get<TextBox>(form, "txtUserName").Enabled && Get<TextBox>(form, "txtPwd").Enabled);
			});
		}

		[Fact]
		public void SaveWithSqlServerAuthenticationStoresConnectionAndDays()
		{
			// A successful save raises exactly one message and disposes the form. Reopening the
			// window shows 15, which proves the days went to PurgeSettings.xml.
			Assert.Equal(new[] { "Database settings updated." }, Show(form =>
			{
				Fill(form, "(local)", "Master", "sa", "sa", "15");
				Click(form, "btn_Save");
				Assert.True(form.IsDisposed);
			}));
			Assert.Equal("(local) Master sa sa false", ReadConfig());
			Show(form => Assert.Equal("(local) Master sa sa False 15", Fields(form)));
		}

		[Fact]
		public void SaveWithWindowsAuthenticationStoresTrustedConnection()
		{
			Assert.Equal(new[] { "Database settings updated." }, Show(form =>
			{
				Get<RadioButton>(form, "radTrust").Checked = true;
				Fill(form, "(local)\\AOS", "master", "", "", "0");
				Click(form, "btn_Save");
			}));
			// The empty user and password are stored as empty attributes, which gives the run of
			// spaces before "true".
			Assert.Equal("(local)\\AOS master   true", ReadConfig());
			Show(form => Assert.Equal("(local)\\AOS master   True 0", Fields(form)));
		}

		[Fact]
		public void ValidationListsEachMissingOrWrongFieldAndSavesNothing()
		{
			// One message per click, in order. The first click joins a line for each missing
			// field, and the blank server " " counts as missing. "1x" fails the number rule, and
			// "31" exceeds the limit of 30.
			Assert.Equal(new[] {
				"Enter the server name.\nEnter the database name.\nEnter the user id.\nEnter the days for purge.\n",
				"Days for purge must be a natural number.\n",
				"Days for purge can not be more than 30.\n" }, Show(form =>
			{
				Fill(form, " ", "", "", "x", "");
				Click(form, "btn_Save");
				Fill(form, "localhost", "master", "sa", "sa", "1x");
				Click(form, "btn_Save");
				Get<TextBox>(form, "txtDaysForPurge").Text = "31";
				Click(form, "btn_Save");
				Assert.False(form.IsDisposed);
			}));
			Assert.Equal("localhost master sa sa false", ReadConfig());
		}

		[Fact]
		public void RefusingServerShowsItsMessageLogsItAndSavesNothing()
		{
			// The three failing connections are a wrong password, an unknown database and an
			// unknown server. The first two messages are checked by the server's own text. The
			// third is matched against the newest ClientLogFile event log entry, which carries the
			// "SendConnectionString: " prefix.
			List<string> messages = Show(form =>
			{
				Fill(form, "localhost", "master", "sa", "wrong", "9");
				Click(form, "btn_Save");
				Fill(form, "localhost", "NoSuchDb", "sa", "sa", "9");
				Click(form, "btn_Save");
				Fill(form, "nosuchserver", "master", "sa", "sa", "9");
				Click(form, "btn_Save");
				Assert.False(form.IsDisposed);
			});
			Assert.Equal(3, messages.Count);
			Assert.StartsWith("Login failed for user 'sa'.", messages[0]);
			Assert.StartsWith("Cannot open database \"NoSuchDb\" requested by the login.", messages[1]);
			EventLogEntryCollection entries = new EventLog("ClientLogFile").Entries;
			Assert.Equal("SendConnectionString: " + messages[2], entries[entries.Count - 1].Message);
			Assert.Equal("localhost master sa sa false", ReadConfig());
			Show(form => Assert.EndsWith(" 7", Fields(form)));
			string config = Path.Combine(Bin, "DataAccess.config");
			// Adds a comment node inside <values>. After that, even a valid save raises a single
			// message and leaves the stored values unchanged. ReadConfig counts only value
			// elements, so the comment does not alter its result.
			File.WriteAllText(config, File.ReadAllText(config).Replace("</values>", "<!-- SQL Server login --></values>"));
			Assert.Single(Show(form =>
			{
				Fill(form, "(local)", "master", "sa", "sa", "9");
				Click(form, "btn_Save");
			}));
			Assert.Equal("localhost master sa sa false", ReadConfig());
		}

		[Fact]
		public void CancelClosesWithoutSaving()
		{
			Assert.Empty(Show(form =>
			{
				Fill(form, "other", "other", "other", "other", "3");
				Click(form, "btn_cancel");
				Assert.True(form.IsDisposed);
			}));
			Assert.Equal("localhost master sa sa false", ReadConfig());
		}

		[Fact]
		public void SecondStartExitsWhileOneRuns()
		{
			// Waits up to 150 × 200 ms = 30 s for the first instance to hold the lock. Within
			// another 30 s the second instance must have exited while the first still runs. The
			// finally block kills the first so the lock file is released.
			Process first = Process.Start(new ProcessStartInfo("mono", "AOSConfiguration.exe") { WorkingDirectory = Bin, UseShellExecute = false });
			try
			{
				for (int i = 0; i < 150 && !Locked(Path.Combine(Path.GetTempPath(), "AOSConfiguration.lock")); i++)
					Thread.Sleep(200);
				Process second = Process.Start(new ProcessStartInfo("mono", "AOSConfiguration.exe") { WorkingDirectory = Bin, UseShellExecute = false });
				Assert.True(second.WaitForExit(30000));
				Assert.False(first.HasExited);
			}
			finally
			{
				first.Kill();
			}
		}

		/// <summary>
		/// Probes the same one-byte range at offset 0 that SingleApp locks. If the range can be
		/// taken and freed, no instance holds it; an IOException means another process does.
		/// </summary>
		private static bool Locked(string path)
		{
			using (FileStream fs = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite))
			{
				try
				{
					fs.Lock(0, 1);
					fs.Unlock(0, 1);
					return false;
				}
				catch (IOException)
				{
					return true;
				}
			}
		}

		/// <summary>Shows a new Form1, runs the steps, and closes each message box that they raise; gives the messages.</summary>
		private static List<string> Show(Action<Form1> steps)
		{
			List<string> messages = new List<string>();
			Form1 form = new Form1();
			// A WinForms timer ticks only while messages are pumped, and the modal loop of a
			// message box pumps them, so the steps can block on a box and still be released.
			System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
			timer.Tick += delegate
			{
				foreach (Form open in Application.OpenForms)
				{
					// Any open form with a private instance field msgbox_text is taken to be the
					// message box. The loop closes at most one box per tick.
					FieldInfo text = open.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
					if (text != null)
					{
						messages.Add((string)text.GetValue(open));
						open.Close();
						break;
					}
				}
			};
			timer.Start();
			try
			{
				form.Show();
				steps(form);
			}
			finally
			{
				// The timer is disposed before the form so that no tick runs against a disposed
				// window.
				timer.Dispose();
				form.Dispose();
			}
			return messages;
		}

		private static T Get<T>(Form1 form, string name) where T : Control
		{
			// Searches nested controls too. The lookup throws IndexOutOfRangeException when no
			// control has the name.
			return (T)form.Controls.Find(name, true)[0];
		}

		private static void Fill(Form1 form, string server, string database, string user, string password, string days)
		{
			Get<TextBox>(form, "txtServer").Text = server;
			Get<TextBox>(form, "txtDbName").Text = database;
			Get<TextBox>(form, "txtUserName").Text = user;
			Get<TextBox>(form, "txtPwd").Text = password;
			Get<TextBox>(form, "txtDaysForPurge").Text = days;
		}

		private static void Click(Form1 form, string button)
		{
			Get<Button>(form, button).PerformClick();
		}

		/// <summary>Server, database, user, password, Windows authentication and days as the window shows them.</summary>
		private static string Fields(Form1 form)
		{
			return string.Join(" ", Get<TextBox>(form, "txtServer").Text, Get<TextBox>(form, "txtDbName").Text, Get<TextBox>(form, "txtUserName").Text,
				Get<TextBox>(form, "txtPwd").Text, Get<RadioButton>(form, "radTrust").Checked, Get<TextBox>(form, "txtDaysForPurge").Text);
		}

		private static void WriteConfig(string server, string database, string uid, string pwd, string trusted)
		{
			// Writes the five value elements in a fixed order, which ReadConfig and the expected
			// strings rely on.
			File.WriteAllText(Path.Combine(Bin, "DataAccess.config"), string.Format("<configuration><connectionString name=\"LocalConString\"><values>"
				+ "<value name=\"Server\" value=\"{0}\" /><value name=\"Database\" value=\"{1}\" /><value name=\"Uid\" value=\"{2}\" />"
				+ "<value name=\"Pwd\" value=\"{3}\" /><value name=\"Trusted_Connection\" value=\"{4}\" /></values></connectionString></configuration>",
				server, database, uid, pwd, trusted));
		}

		private static string ReadConfig()
		{
			XmlDocument config = new XmlDocument();
			config.Load(Path.Combine(Bin, "DataAccess.config"));
			List<string> values = new List<string>();
			foreach (XmlNode value in config.GetElementsByTagName("value"))
				values.Add(value.Attributes["value"].Value);
			return string.Join(" ", values);
		}
	}
}
