using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Xml;

namespace CommonComponents
{
	/// <summary>
	/// Culture, message strings and purge settings shared by the AdminTool programs.
	/// </summary>
	public class Common
	{
		/// <summary>
		/// Resolved against the application base directory, not the working directory.
		/// </summary>
		private static string sPurgeSettingsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PurgeSettings.xml");

		/// <summary>
		/// Gives the LCID and name of the current culture, or of the UI culture when bUICulture is true
		/// </summary>
		public static void GetSystemCulture(ref int iCultureID, ref string sCultureName, bool bUICulture)
		{
			CultureInfo culture = bUICulture ? CultureInfo.CurrentUICulture : CultureInfo.CurrentCulture;
			iCultureID = culture.LCID;
			sCultureName = culture.Name;
		}

		/// <summary>
		/// Reads the strings file of the culture (sFolder\sBaseName.culture.xml, else sFolder\sBaseName.xml) into a table of key and text
		/// </summary>
		public static Hashtable GetMessagesHashTableForDeskTop(string sBaseName, string sFolder, string sCultureName)
		{
			// For culture de-DE this tries strings.de-DE.xml, then strings.xml.
			string sPath = Path.Combine(sFolder, sBaseName + "." + sCultureName + ".xml");
			if (!File.Exists(sPath))
				sPath = Path.Combine(sFolder, sBaseName + ".xml");
			XmlDocument xmlDoc = new XmlDocument();
			xmlDoc.XmlResolver = null;
			xmlDoc.Load(sPath);
			Hashtable htMessages = new Hashtable();
			// Only element children of the root are read. A repeated name keeps its last text.
			foreach (XmlNode node in xmlDoc.DocumentElement.ChildNodes)
			{
				if (node.NodeType == XmlNodeType.Element)
					htMessages[node.Name] = node.InnerText;
			}
			return htMessages;
		}

		/// <summary>
		/// The text of sKey, or the key itself when the table or the key is missing
		/// </summary>
		public static string GetMessageValue(Hashtable htMessages, string sKey)
		{
			if (htMessages != null && htMessages.ContainsKey(sKey))
				return (string)htMessages[sKey];
			// Returning the key still gives a caption when the strings file is missing or
			// incomplete.
			return sKey;
		}

		/// <summary>
		/// The stored days for purge, 0 when none is set
		/// </summary>
		public static int GetDaysForPurge()
		{
			// A missing, unreadable or non-numeric file gives 0, the same as no setting.
			int iDays = 0;
			try
			{
				XmlDocument xmlDoc = new XmlDocument();
				xmlDoc.Load(sPurgeSettingsPath);
				int.TryParse(xmlDoc.DocumentElement.InnerText.Trim(), out iDays);
			}
			catch (Exception)
			{
			}
			return iDays;
		}

		/// <summary>
		/// Stores the days for purge
		/// </summary>
		/// <returns>false when they could not be stored</returns>
		public static bool UpdatePurgeSettings(int iDays)
		{
			try
			{
				XmlDocument xmlDoc = new XmlDocument();
				// Overwrites the whole file with a single element.
				xmlDoc.LoadXml("<DaysForPurge>" + iDays + "</DaysForPurge>");
				xmlDoc.Save(sPurgeSettingsPath);
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}
	}
}
