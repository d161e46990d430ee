using System;
using System.IO;

/// <summary>
/// Writes solver output to the application data folder.
/// </summary>
sealed class AppLog
{
	static public object FileLock= new Object();
	static public void AppendLine(string str)
	{
            string path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            path += "\\BlockscapeData";
            Directory.CreateDirectory(path);
            path += "\\SolverLog.txt";
		// The lock stops lines from different threads interleaving inside this process.
		lock(FileLock)
		{
			// Append mode creates the file if it is missing; the folder is made above.
			using (var stream = new System.IO.FileStream(path, System.IO.FileMode.Append))
			{
				using(var sw = new System.IO.StreamWriter(stream))
				{
					sw.WriteLine(str);
				}
			}
		}
	}
}
