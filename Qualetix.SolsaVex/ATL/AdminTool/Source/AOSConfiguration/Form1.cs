/*
 * Lets an administrator view and edit the SQL Server connection settings stored in
 * DataAccess.config beside the executable, along with a purge-age setting held through Common. On
 * load, the form picks up the system culture and the matching localized message table
 * (htMessages), which every later message lookup uses. It then fills the fields from the config
 * file, exits if another instance is running, and shows the stored purge days. Save runs
 * Validation first, then SendConnectionString, which test-opens a connection before rewriting the
 * config, and only then Common.UpdatePurgeSettings. The two radio buttons switch the credential
 * fields on or off.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Xml;
using System.IO;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Data;
using System.Data.SqlClient;
using LocalizationD;
using CommonComponents;

namespace AOSConfiguration
{
	public class Form1 : BaseForm
	{
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Button btn_cancel;
		private System.Windows.Forms.Label lblPwd;
		private System.Windows.Forms.Label lblUid;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Button btn_Save;
		private System.Windows.Forms.TextBox txtPwd;
		private System.Windows.Forms.TextBox txtUserName;
		private System.Windows.Forms.TextBox txtServer;
		private System.Windows.Forms.TextBox txtDbName;
		private System.Diagnostics.EventLog ENSClientEventlog;
		private System.Windows.Forms.GroupBox grpBoxPurge;
		private System.Windows.Forms.Label lblDays;
		private System.Windows.Forms.Label lblPurgeRecords;
		private System.Windows.Forms.TextBox txtDaysForPurge;
		private System.Windows.Forms.Label label3;
		private Hashtable htMessages;
		private System.Windows.Forms.RadioButton radSql;
		private System.Windows.Forms.RadioButton radTrust;
		private int iCultureID=0;
		private string sCultureName="";

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public Form1()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			// Creates the ClientSource source in ClientLogFile if it is absent, then points the
			// component at that log under the AOSDbConfiguration source name.
			if(!EventLog.SourceExists("ClientSource"))
				EventLog.CreateEventSource("ClientSource","ClientLogFile");
			ENSClientEventlog.Source="AOSDbConfiguration";
			ENSClientEventlog.Log="ClientLogFile";
			
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.radSql = new System.Windows.Forms.RadioButton();
			this.radTrust = new System.Windows.Forms.RadioButton();
			this.label2 = new System.Windows.Forms.Label();
			this.lblPwd = new System.Windows.Forms.Label();
			this.lblUid = new System.Windows.Forms.Label();
			this.label1 = new System.Windows.Forms.Label();
			this.txtPwd = new System.Windows.Forms.TextBox();
			this.txtUserName = new System.Windows.Forms.TextBox();
			this.txtServer = new System.Windows.Forms.TextBox();
			this.txtDbName = new System.Windows.Forms.TextBox();
			this.btn_cancel = new System.Windows.Forms.Button();
			this.btn_Save = new System.Windows.Forms.Button();
			this.ENSClientEventlog = new System.Diagnostics.EventLog();
			this.label3 = new System.Windows.Forms.Label();
			this.grpBoxPurge = new System.Windows.Forms.GroupBox();
			this.txtDaysForPurge = new System.Windows.Forms.TextBox();
			this.lblPurgeRecords = new System.Windows.Forms.Label();
			this.lblDays = new System.Windows.Forms.Label();
			this.groupBox1.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.ENSClientEventlog)).BeginInit();
			this.grpBoxPurge.SuspendLayout();
			this.SuspendLayout();
			// 
			// groupBox1
			// 
			this.groupBox1.Controls.Add(this.radSql);
			this.groupBox1.Controls.Add(this.radTrust);
			this.groupBox1.Controls.Add(this.label2);
			this.groupBox1.Controls.Add(this.lblPwd);
			this.groupBox1.Controls.Add(this.lblUid);
			this.groupBox1.Controls.Add(this.label1);
			this.groupBox1.Controls.Add(this.txtPwd);
			this.groupBox1.Controls.Add(this.txtUserName);
			this.groupBox1.Controls.Add(this.txtServer);
			this.groupBox1.Controls.Add(this.txtDbName);
			this.groupBox1.Location = new System.Drawing.Point(8, 56);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(344, 154);
			this.groupBox1.TabIndex = 2;
			this.groupBox1.TabStop = false;
			this.groupBox1.Tag = "dbSettings";
			this.groupBox1.Text = "Database Settings";
			// 
			// radSql
			// 
			this.radSql.AutoSize = true;
			this.radSql.Location = new System.Drawing.Point(192, 16);
			this.radSql.Name = "radSql";
			this.radSql.Size = new System.Drawing.Size(145, 17);
			this.radSql.TabIndex = 32;
			this.radSql.Tag = "radSql";
			this.radSql.Text = "Sql Server Authentication";
			this.radSql.UseVisualStyleBackColor = true;
			this.radSql.CheckedChanged += new System.EventHandler(this.radSql_CheckedChanged);
			// 
			// radTrust
			// 
			this.radTrust.AutoSize = true;
			this.radTrust.Location = new System.Drawing.Point(27, 16);
			this.radTrust.Name = "radTrust";
			this.radTrust.Size = new System.Drawing.Size(140, 17);
			this.radTrust.TabIndex = 31;
			this.radTrust.Tag = "radTrust";
			this.radTrust.Text = "Windows Authentication";
			this.radTrust.UseVisualStyleBackColor = true;
			this.radTrust.CheckedChanged += new System.EventHandler(this.radTrust_CheckedChanged);
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Location = new System.Drawing.Point(24, 51);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(38, 13);
			this.label2.TabIndex = 30;
			this.label2.Tag = "Server";
			this.label2.Text = "Server";
			// 
			// lblPwd
			// 
			this.lblPwd.AutoSize = true;
			this.lblPwd.Location = new System.Drawing.Point(24, 123);
			this.lblPwd.Name = "lblPwd";
			this.lblPwd.Size = new System.Drawing.Size(53, 13);
			this.lblPwd.TabIndex = 28;
			this.lblPwd.Tag = "Password";
			this.lblPwd.Text = "Password";
			// 
			// lblUid
			// 
			this.lblUid.AutoSize = true;
			this.lblUid.Location = new System.Drawing.Point(24, 99);
			this.lblUid.Name = "lblUid";
			this.lblUid.Size = new System.Drawing.Size(40, 13);
			this.lblUid.TabIndex = 27;
			this.lblUid.Tag = "Userid";
			this.lblUid.Text = "User id";
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(24, 75);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(53, 13);
			this.label1.TabIndex = 26;
			this.label1.Tag = "Database";
			this.label1.Text = "Database";
			// 
			// txtPwd
			// 
			this.txtPwd.Location = new System.Drawing.Point(192, 123);
			this.txtPwd.MaxLength = 25;
			this.txtPwd.Name = "txtPwd";
			this.txtPwd.PasswordChar = '*';
			this.txtPwd.Size = new System.Drawing.Size(128, 20);
			this.txtPwd.TabIndex = 4;
			// 
			// txtUserName
			// 
			this.txtUserName.Location = new System.Drawing.Point(192, 99);
			this.txtUserName.MaxLength = 25;
			this.txtUserName.Name = "txtUserName";
			this.txtUserName.Size = new System.Drawing.Size(128, 20);
			this.txtUserName.TabIndex = 3;
			// 
			// txtServer
			// 
			this.txtServer.Location = new System.Drawing.Point(192, 51);
			this.txtServer.MaxLength = 25;
			this.txtServer.Name = "txtServer";
			this.txtServer.Size = new System.Drawing.Size(128, 20);
			this.txtServer.TabIndex = 1;
			// 
			// txtDbName
			// 
			this.txtDbName.Location = new System.Drawing.Point(192, 75);
			this.txtDbName.MaxLength = 25;
			this.txtDbName.Name = "txtDbName";
			this.txtDbName.Size = new System.Drawing.Size(128, 20);
			this.txtDbName.TabIndex = 2;
			// 
			// btn_cancel
			// 
			this.btn_cancel.Location = new System.Drawing.Point(184, 288);
			this.btn_cancel.Name = "btn_cancel";
			this.btn_cancel.Size = new System.Drawing.Size(96, 24);
			this.btn_cancel.TabIndex = 7;
			this.btn_cancel.Tag = "Cancel";
			this.btn_cancel.Text = "Cancel";
			this.btn_cancel.Click += new System.EventHandler(this.btn_cancel_Click);
			// 
			// btn_Save
			// 
			this.btn_Save.Location = new System.Drawing.Point(80, 288);
			this.btn_Save.Name = "btn_Save";
			this.btn_Save.Size = new System.Drawing.Size(96, 24);
			this.btn_Save.TabIndex = 6;
			this.btn_Save.Tag = "Save";
			this.btn_Save.Text = "Save";
			this.btn_Save.Click += new System.EventHandler(this.btn_Save_Click);
			// 
			// ENSClientEventlog
			// 
			this.ENSClientEventlog.SynchronizingObject = this;
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(16, 16);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(336, 32);
			this.label3.TabIndex = 3;
			this.label3.Tag = "InformationalNote";
			this.label3.Text = "This utility will establish the connection between AMAYA OS and Events Database.";
			// 
			// grpBoxPurge
			// 
			this.grpBoxPurge.Controls.Add(this.txtDaysForPurge);
			this.grpBoxPurge.Controls.Add(this.lblPurgeRecords);
			this.grpBoxPurge.Controls.Add(this.lblDays);
			this.grpBoxPurge.Location = new System.Drawing.Point(8, 216);
			this.grpBoxPurge.Name = "grpBoxPurge";
			this.grpBoxPurge.Size = new System.Drawing.Size(344, 64);
			this.grpBoxPurge.TabIndex = 6;
			this.grpBoxPurge.TabStop = false;
			this.grpBoxPurge.Tag = "PurgeSettings";
			this.grpBoxPurge.Text = "Purge Settings";
			// 
			// txtDaysForPurge
			// 
			this.txtDaysForPurge.Location = new System.Drawing.Point(192, 24);
			this.txtDaysForPurge.MaxLength = 2;
			this.txtDaysForPurge.Name = "txtDaysForPurge";
			this.txtDaysForPurge.Size = new System.Drawing.Size(40, 20);
			this.txtDaysForPurge.TabIndex = 5;
			// 
			// lblPurgeRecords
			// 
			this.lblPurgeRecords.Location = new System.Drawing.Point(24, 24);
			this.lblPurgeRecords.Name = "lblPurgeRecords";
			this.lblPurgeRecords.Size = new System.Drawing.Size(160, 32);
			this.lblPurgeRecords.TabIndex = 0;
			this.lblPurgeRecords.Tag = "PurgeRecords";
			this.lblPurgeRecords.Text = "Purge Records Older Than";
			// 
			// lblDays
			// 
			this.lblDays.AutoSize = true;
			this.lblDays.Location = new System.Drawing.Point(240, 32);
			this.lblDays.Name = "lblDays";
			this.lblDays.Size = new System.Drawing.Size(31, 13);
			this.lblDays.TabIndex = 2;
			this.lblDays.Tag = "Days";
			this.lblDays.Text = "Days";
			// 
			// Form1
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(360, 346);
			this.Controls.Add(this.grpBoxPurge);
			this.Controls.Add(this.label3);
			this.Controls.Add(this.groupBox1);
			this.Controls.Add(this.btn_cancel);
			this.Controls.Add(this.btn_Save);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.MaximumSize = new System.Drawing.Size(368, 380);
			this.MinimumSize = new System.Drawing.Size(368, 380);
			this.Name = "Form1";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Tag = "msgAOSDB";
			this.Text = "AOS Database Configuration";
			this.Load += new System.EventHandler(this.Form1_Load);
			this.groupBox1.ResumeLayout(false);
			this.groupBox1.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.ENSClientEventlog)).EndInit();
			this.grpBoxPurge.ResumeLayout(false);
			this.grpBoxPurge.PerformLayout();
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main() 
		{
			Application.Run(new Form1());
		}

		private void Form1_Load(object sender, System.EventArgs e)
		{
			try
			{
				// Culture comes first because the message table is chosen by sCultureName.
				Common.GetSystemCulture(ref iCultureID,ref sCultureName,false);
				htMessages = Common.GetMessagesHashTableForDeskTop("strings",Application.StartupPath,sCultureName);
				// The fields are filled from the config file before the single-instance check, so
				// a second instance still reads the file before exiting.
				ShowConnectionString();
				SingleApp prevInstance=new SingleApp();
				if(prevInstance.CheckPrevious()==0)
				{
					int iPurgeDays=Common.GetDaysForPurge();
					// Both branches show the returned count, so a 0 from GetDaysForPurge appears
					// as "0".
					if(iPurgeDays!=0)
					{
						//Request for retrieving days for Purge
						txtDaysForPurge.Text=iPurgeDays.ToString();
					}
					else
					{
						//default days for purge is shown
						txtDaysForPurge.Text=iPurgeDays.ToString();
					}
				}
				else
				{
					Application.Exit();
				}
			}
			catch(Exception except)
			{
				// htMessages may not be set yet if the failure came from the culture or
				// message-table calls.
				MessageBox.Show(this,except.Message,Common.GetMessageValue(htMessages,"msgMessage"));
			}
		}

		private void btn_Save_Click(object sender, System.EventArgs e)
		{
			bool check;
			// Nothing is written unless every check passes; Validation shows its own combined
			// error message.
			if(Validation()==false)
			{
				return;
			}
			check= this.SendConnectionString();
			// The && short-circuits, so purge settings are updated only after the config was
			// written. The form closes only when both calls succeed. Convert.ToInt32 cannot fail
			// here, because Validation has accepted only "0", "00", or up to two digits.
			if(check==true && Common.UpdatePurgeSettings(Convert.ToInt32(txtDaysForPurge.Text.Trim()))==true)
			{
				MessageBox.Show(Common.GetMessageValue(htMessages,"msgUpdated"),Common.GetMessageValue(htMessages,"msgMessage"));
				Close();}
		}

		private void btn_cancel_Click(object sender, System.EventArgs e)
		{
			Close();
		}

		/// <summary>
		/// Adds one localized line to sErrorMSG per failed check and shows them all in one box. The
		/// user id is required only under SQL authentication, and the password is never checked.
		/// </summary>
		private bool Validation()
		{
			string sErrorMSG="";
			if(txtServer.Text.Trim().Length < 1)
			{
				sErrorMSG+=Common.GetMessageValue(htMessages,"MSGServer")+"\n";
			}
			if(txtDbName.Text.Trim().Length < 1)
			{
				sErrorMSG+=Common.GetMessageValue(htMessages,"MSGdbName")+"\n";
			}
			if(radSql.Checked == true)
			{
				if(txtUserName.Text.Trim().Length < 1)
				{
					sErrorMSG+=Common.GetMessageValue(htMessages,"MSGUName")+"\n";
				}
			}
			if(txtDaysForPurge.Text.Trim()=="")
			{
				sErrorMSG+=Common.GetMessageValue(htMessages,"msgBlankDaysForPurge")+"\n";
			}
			if(txtDaysForPurge.Text.Trim()!="")
			{
				// Traces: "0" goes to the range check; "00" fails IsNaturalNumber but is let
				// through silently by the inner test; "5" passes; "45" is caught by the range
				// check; "a1" gets the natural-number error.
				if((txtDaysForPurge.Text.Trim()!="0")&&(IsNaturalNumber(txtDaysForPurge.Text.Trim())==false))
				{
					if(txtDaysForPurge.Text.Trim()!="00")
					{
						sErrorMSG+=Common.GetMessageValue(htMessages,"msgDaysMustBeNaturalNumber")+"\n";
					}
				}
				else
				{
					if(Convert.ToInt32(txtDaysForPurge.Text.Trim())>30)
					{
						sErrorMSG=sErrorMSG+Common.GetMessageValue(htMessages,"msgMaxPurgeDays")+" "+30+".\n";
					}
				}
			}
			if(sErrorMSG!="" &&sErrorMSG!=null)
			{
				MessageBox.Show(sErrorMSG,Common.GetMessageValue(htMessages,"msgMessage"));
				return false;
			}
			return true;
		}
		private bool IsNaturalNumber(string strNumber)
		{
			Regex objNotNaturalPattern = new Regex("[^0-9]");
			// The second pattern is unanchored, but the first rejects any non-digit, so together
			// they mean "all digits with at least one nonzero digit". For example, "07" passes and
			// "00" does not.
			Regex objNaturalPattern = new Regex("0*[1-9][0-9]*");
			return objNotNaturalPattern.IsMatch(strNumber)==false&&objNaturalPattern.IsMatch(strNumber);
		}
		public bool SendConnectionString()
		{
			// Windows authentication sets IntegratedSecurity and leaves UserID and Password out of
			// the string.
			SqlConnectionStringBuilder connBuilder=new SqlConnectionStringBuilder();
			connBuilder.DataSource=txtServer.Text.Trim();
			connBuilder.InitialCatalog=txtDbName.Text.Trim();
			if(radSql.Checked==true)
			{
				connBuilder.UserID=txtUserName.Text.Trim();
				connBuilder.Password=txtPwd.Text.Trim();
			}
			else
			{
				connBuilder.IntegratedSecurity=true;
			}
			SqlConnection dbCon=new SqlConnection(connBuilder.ConnectionString);
			bool bResult=false;
			try
			{
				// Opening the connection proves the settings reach the server before anything is
				// written. If Open throws, the file is untouched and false is returned.
				dbCon.Open();
				string path=Application.StartupPath+"\\DataAccess.config";
				FileInfo fl=new FileInfo(path);
				if(fl.Exists==true)
				{
					XmlDocument DBConfig=new XmlDocument();
					// A null resolver stops Load from fetching external DTDs or entities.
					DBConfig.XmlResolver=null;
					DBConfig.Load(path);
					XmlNodeList connstrings=DBConfig.GetElementsByTagName("connectionString");
					for(int i=0;i<connstrings.Count;i++)
					{
						XmlNode node = connstrings[i];
						// Each connectionString element must have a name attribute. Its first
						// child's children must each carry name and value attributes; otherwise a
						// NullReferenceException falls to the general catch.
						if(node.Attributes["name"].Value.ToUpper()=="LOCALCONSTRING")
						{
							XmlNodeList connnodes = node.ChildNodes[0].ChildNodes;
							foreach(XmlNode _node in connnodes)
							{
								string attributevalue=_node.Attributes["name"].Value;
								if(attributevalue.ToUpper()=="DATABASE")
								{
									_node.Attributes["value"].Value=txtDbName.Text;
								}
								if(attributevalue.ToUpper()=="SERVER")
								{
									_node.Attributes["value"].Value=txtServer.Text;
								}
								// SQL authentication writes the user id and password and sets
								// Trusted_Connection to "false". Windows authentication blanks
								// both credentials and sets it to "true".
								if(radSql.Checked==true)
								{
									if(attributevalue.ToUpper()=="UID")
									{
										_node.Attributes["value"].Value=txtUserName.Text;
									}
									if(attributevalue.ToUpper()=="PWD")
									{
										_node.Attributes["value"].Value=txtPwd.Text;
									}
									if(attributevalue.ToUpper()=="TRUSTED_CONNECTION")
									{
										_node.Attributes["value"].Value="false";
									}
								}
								else
								{
									if(attributevalue.ToUpper()=="UID")
									{
										_node.Attributes["value"].Value="";
									}
									if(attributevalue.ToUpper()=="PWD")
									{
										_node.Attributes["value"].Value="";
									}
									if(attributevalue.ToUpper()=="TRUSTED_CONNECTION")
									{
										_node.Attributes["value"].Value="true";
									}
								}
							}
						}
					}
					// If DataAccess.config does not exist, nothing is saved, no message appears,
					// and bResult stays false.
					DBConfig.Save(path);
					DBConfig=null;
					bResult=true;
				}}
			catch(SqlException se)
			{
				MessageBox.Show(this,se.Message,Common.GetMessageValue(htMessages,"msgMessage"));
				ENSClientEventlog.WriteEntry("SendConnectionString: "+se.Message);
			}
			catch(Exception e1)
			{
				MessageBox.Show(this,e1.Message,Common.GetMessageValue(htMessages,"msgMessage"));
				ENSClientEventlog.WriteEntry("SendConnectionString: "+e1.Message);
			}
			finally
			{
				// Close and Dispose run only when the connection is still open.
				if(dbCon.State!=ConnectionState.Closed)
				{dbCon.Close();
					dbCon.Dispose();}
			}	
			return bResult;
		}

		/// <summary>
		/// Reads the same LOCALCONSTRING entries that SendConnectionString writes, matching names
		/// without regard to case.
		/// </summary>
		private void ShowConnectionString()
		{
			string path=Application.StartupPath+"\\DataAccess.config";
			FileInfo fl=new FileInfo(path);
			try
			{
				if(fl.Exists==true)
				{
					XmlDocument DBConfig=new XmlDocument();
					DBConfig.XmlResolver=null;
					DBConfig.Load(path);
					XmlNodeList connstrings=DBConfig.GetElementsByTagName("connectionString");
					for(int i=0;i<connstrings.Count;i++)
					{
						XmlNode node = connstrings[i];
						if(node.Attributes["name"].Value.ToUpper()=="LOCALCONSTRING")
						{
							XmlNodeList connnodes = node.ChildNodes[0].ChildNodes;
							foreach(XmlNode _node in connnodes)
							{
								string attributevalue=_node.Attributes["name"].Value;
								if(attributevalue.ToUpper()=="DATABASE")
								{
									txtDbName.Text=_node.Attributes["value"].Value;
								}
								if(attributevalue.ToUpper()=="SERVER")
								{
									txtServer.Text=_node.Attributes["value"].Value;
								}
								if(attributevalue.ToUpper()=="UID")
								{
									txtUserName.Text=_node.Attributes["value"].Value;
								}
								if(attributevalue.ToUpper()=="PWD")
								{
									txtPwd.Text=_node.Attributes["value"].Value;
								}
								if(attributevalue.ToUpper()=="TRUSTED_CONNECTION")
								{
									// Convert.ToBoolean accepts only "true" or "false" in any
									// case; anything else throws to the catch. Setting Checked
									// fires the radio handlers. So a "true" found after UID and
									// PWD clears the credential boxes just loaded.
									radTrust.Checked=Convert.ToBoolean(_node.Attributes["value"].Value);
									radSql.Checked=!Convert.ToBoolean(_node.Attributes["value"].Value);
								}
							}
						}
					}
					DBConfig=null;
				}}
			catch(Exception eX)
			{
				// Uses the static EventLog.WriteEntry with "ShowConnectionString" as the source,
				// not the ENSClientEventlog component.
				EventLog.WriteEntry("ShowConnectionString",eX.Message);
			}
		}

		/// <summary>
		/// Acts only when this button becomes checked; the event raised as it is unchecked does
		/// nothing.
		/// </summary>
		private void radTrust_CheckedChanged(object sender, System.EventArgs e)
		{
			if(radTrust.Checked==true)
			{
				txtUserName.Text="";
				txtPwd.Text="";
				txtUserName.Enabled=false;
				txtPwd.Enabled=false;
				lblUid.Enabled=false;    
				lblPwd.Enabled=false;
			}
		}

		private void radSql_CheckedChanged(object sender, System.EventArgs e)
		{
			// Re-enables the credential fields but does not restore values that
			// radTrust_CheckedChanged cleared.
			if(radSql.Checked == true)
			{
				txtUserName.Enabled=true;
				txtPwd.Enabled=true;
				lblUid.Enabled=true;
				lblPwd.Enabled=true;
			}
		}
	}
}
