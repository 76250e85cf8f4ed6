using System;
using System.Collections;
using System.IO;
using System.Windows.Forms;
using CommonComponents;

namespace LocalizationD
{
	/// <summary>
	/// A form whose captions come from the strings file: the form and each control whose Tag is a key get that key's text
	/// </summary>
	public class BaseForm : Form
	{
		protected override void OnLoad(EventArgs e)
		{
			int iCultureID = 0;
			string sCultureName = "";
			Common.GetSystemCulture(ref iCultureID, ref sCultureName, false);
			try
			{
				Localize(this, Common.GetMessagesHashTableForDeskTop("strings", Application.StartupPath, sCultureName));
			}
			catch (IOException)
			{
				// no strings file: the designer's captions stay, and the form tells of it when it loads its messages
			}
			// Runs after localizing, so Load handlers already see the translated captions.
			base.OnLoad(e);
		}

		private static void Localize(Control control, Hashtable htMessages)
		{
			// A non-string Tag or a key absent from the file leaves the designer's caption.
			string sKey = control.Tag as string;
			if (sKey != null && htMessages.ContainsKey(sKey))
				control.Text = (string)htMessages[sKey];
			foreach (Control child in control.Controls)
				Localize(child, htMessages);
		}
	}
}
