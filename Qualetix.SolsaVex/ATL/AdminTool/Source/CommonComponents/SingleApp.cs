using System.Diagnostics;
using System.IO;

namespace CommonComponents
{
	/// <summary>
	/// Tells whether another instance of this program runs: the first instance holds a lock on a file named after the program in the temporary folder
	/// </summary>
	public class SingleApp
	{
		private static FileStream fsLock;

		/// <summary>
		/// How many other processes of this program run (0: none)
		/// </summary>
		public int CheckPrevious()
		{
			// A second call from the process that already holds the lock reports none.
			if (fsLock != null)
				return 0;
			FileStream fs = new FileStream(Path.Combine(Path.GetTempPath(), Process.GetCurrentProcess().ProcessName + ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
			try
			{
				fs.Lock(0, 1);
				// Kept open in a static field, since closing the stream releases the lock.
				fsLock = fs;
				return 0;
			}
			catch (IOException)
			{
				fs.Close();
				return 1;
			}
		}
	}
}
