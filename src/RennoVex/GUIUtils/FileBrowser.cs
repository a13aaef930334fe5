using System;
using System.IO;
using UnityEngine;

namespace RennoVex.GUIUtils
{
	/// <summary>
	/// An immediate-mode file dialog, drawn from its host's OnGUI: the folders and the files that
	/// match SelectionPattern are buttons, the file name is a text field, and Select hands the
	/// chosen path to the callback, Cancel an empty string.
	/// </summary>
	public class FileBrowser
	{
		public delegate void FinishedCallback(string path);

		public string SelectionPattern = "*";

		private Rect screenRect;
		private string title;
		private FinishedCallback callback;
		private string directory;
		private string fileName = "";

		public FileBrowser(Rect screenRect, string title, FinishedCallback callback)
		{
			this.screenRect = screenRect;
			this.title = title;
			this.callback = callback;
			directory = Directory.GetCurrentDirectory();
		}

		/// <summary>Draws the dialog; true once the user has chosen or cancelled.</summary>
		public bool OnGUI()
		{
			bool finished = false;
			GUILayout.BeginArea(screenRect);
			GUILayout.BeginVertical();
			GUILayout.Label(title);
			GUILayout.Label(directory);
			DirectoryInfo parent = Directory.GetParent(directory);
			if (parent != null && GUILayout.Button(".."))
			{
				directory = parent.FullName;
			}
			foreach (string sub in Directory.GetDirectories(directory))
			{
				if (GUILayout.Button(Path.GetFileName(sub) + "/"))
				{
					directory = sub;
				}
			}
			string[] files = Directory.GetFiles(directory, SelectionPattern);
			Array.Sort(files, StringComparer.Ordinal);
			foreach (string file in files)
			{
				if (GUILayout.Button(Path.GetFileName(file)))
				{
					fileName = Path.GetFileName(file);
				}
			}
			fileName = GUILayout.TextField(fileName);
			GUILayout.BeginHorizontal();
			if (GUILayout.Button("Cancel"))
			{
				finished = true;
				callback("");
			}
			else if (GUILayout.Button("Select") && fileName.Length > 0)
			{
				finished = true;
				callback(Path.Combine(directory, fileName));
			}
			GUILayout.EndHorizontal();
			GUILayout.EndVertical();
			GUILayout.EndArea();
			return finished;
		}
	}
}
