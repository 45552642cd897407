using System;
using System.Collections.Generic;
using System.IO;

namespace ServiceRunner
{
#region INI Manager

	/// <summary>
	/// Process-wide key/value store filled from an INI file, with an optional comment per key held
	/// in Comments.
	/// </summary>
	class INIManager : Dictionary<string, string>
	{
		static INIManager _ini = new INIManager();

		private INIManager()
		{
			Comments = new Dictionary<string, string>();
		}
		//! Returns the value string for the given key
		public string Value(string key)
		{
			
			if (ContainsKey(key))
			{
				return this[key];
			}
			else
			{
				// Reading a missing key adds it with an empty value, so the next SaveINI writes it
				// as "key = ".
				this[key] ="";
				return "";
			}

		}
			
		//New Functions for Integer and Long
		public int GetInteger(string key)
		{
			int retVal;
			//Check if the key is in memory. If it isnt, return 0
			if (ContainsKey(key) == true)	{
				// If the key is there, parse and return it. Errors return 0.
				try	{
					// Text that is not a number or is outside the Int32 range makes Convert throw,
					// and that gives 0.
					retVal = Convert.ToInt32(this[key]);
				}
				catch (Exception)
				 {
					 retVal = 0;
				 }
			}
			else
			{
				// if the key doesnt even exist, im guessing we should return 0...
				 return 0;        
			}
				return retVal;
		}

		public Int64 GetLong(string key)
		{
			Int64 retVal;
			//Check if the key is in memory. If it isnt, return 0
			if (ContainsKey(key) == true)	{
				// If the key is there, parse and return it. Errors return 0.
				try	{
					retVal = Convert.ToInt64(this[key]);
				}
				catch (Exception)
				 {
					 retVal = 0;
				 }
			}
			else
			{
				// if the key doesnt even exist, im guessing we should return 0...
				 return 0;        
			}
				return retVal;
		}

		// Gets the global configuration instance
		public static INIManager Instance
		{
			get
			{
				return _ini;
			}
		}
		//!loads e given INI file and merges it with the current data
		public void LoadINI(string filename)
		{
			// Recorded even when the file does not exist.
			LastLoadedFile =filename;

			if (File.Exists(filename) == false)
			{
				// A missing file leaves existing entries, such as defaults, unchanged.
				return;
			}
			StreamReader reader = null;
			try
			{
				reader = new StreamReader(filename);
				string line;
				string[] temp;
				int comment;
				while ((line = reader.ReadLine()) != null)
				{
					temp = line.Split('=');
					// Only lines with exactly one '=' are used, so a value cannot hold '='.
					// "a=b=c" and "[section]" are both skipped.
					if (temp.Length == 2)
					{
						temp[0] = temp[0].Trim();
						temp[1] = temp[1].Trim();
						// Check if the value has a comment attached: value #comment
						if ((comment = temp[1].IndexOf('#')) >= 0)
						{
							// Everything after the first '#' becomes the comment: "Port = 9001 #
							// p" gives value "9001" and comment "p".
							this[temp[0]] = temp[1].Substring(0, comment).Trim();
							this.Comments[temp[0]] = temp[1].Substring(comment + 1).Trim();
						}
						else
						{
							// A value without '#' keeps any comment already stored for this key.
							this[temp[0]] = temp[1];
						}
					}
				}
				reader.Close();
			}
			catch (Exception)
			{
				// Read errors are swallowed, and keys read before the error stay merged.
				if (reader != null)
					reader.Close();
			}
		}
		//! Writes a INI file with all keyvalue pairs
		public void SaveINI(string filename)
		{
			//Create the folderpath
			string folderPath = filename.Substring(0,filename.Replace("\\","/").LastIndexOf('/'));
			// The folder is the text before the last '/' or '\', so the filename must contain one.
			Directory.CreateDirectory(folderPath);

			StreamWriter writer = new StreamWriter(filename);
			// Keys are padded to the longest key so '=' lines up. Values are padded only on
			// commented lines, so '#' lines up. With keys "Port" and "LicenseFile", "Port" gets 7
			// spaces.
			int maxKeyLength = 0;
			int maxValueLength = 0;
			//Get Key length
			foreach (string key in this.Keys)
			{
				if (key.Length > maxKeyLength)
					maxKeyLength = key.Length;
				if (this[key].Length > maxValueLength)
					maxValueLength = this[key].Length;
			}
			//Format Output 
			foreach (string key in this.Keys)
			{

				if (Comments.ContainsKey(key))
				{
					writer.Write(key);
					
					for (int i = 0; i < (maxKeyLength - key.Length); i++)
					{
						writer.Write(" ");
					}
					writer.Write(" = "+ this[key]);
					for (int i = 0; i < (maxValueLength - this[key].Length); i++)
					{
						writer.Write(" ");
					}
					writer.WriteLine(" # " + Comments[key]);
				}
				else
				{
					writer.Write(key);
					
					for (int i = 0; i < (maxKeyLength - key.Length); i++)
					{
						writer.Write(" ");
					}
					writer.WriteLine(" = " + this[key]);
				}

			}
			writer.Close();
		}

		public Dictionary<string, string> Comments	{ get; private set;	}
		public string LastLoadedFile				{ get; set;			}

		public void AddCommentedValue(string key, string value, string comment)
		{
			// Overwrites both the value and the comment for this key.
			this[key] = value;
			Comments[key] = comment;
		}
	}

#endregion
}
