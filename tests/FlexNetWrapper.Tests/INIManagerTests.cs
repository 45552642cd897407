/*
 * Checks the shared INIManager instance: reading key = value # comment lines, writing them back in
 * aligned columns, and number parsing that gives zero when parsing fails. The constructor, which
 * xUnit runs before each test, empties the values and the comments, because the static instance
 * would otherwise carry them from one test to the next.
 */
using System.IO;
using Xunit;

namespace ServiceRunner.Tests
{
	public class INIManagerTests
	{
		static readonly INIManager _ini = INIManager.Instance;

		public INIManagerTests()
		{
			_ini.Clear();
			_ini.Comments.Clear();
		}

		[Fact]
		public void LoadINIReadsKeyValueCommentLinesOnly()
		{
			string file = Path.GetTempFileName();
			// Spaces around keys, values and comments are trimmed. A line with two equals signs
			// and a line with none both add no key.
			File.WriteAllLines(file, new[] { "  Key =  one   #  first  ", "Plain=two", "Twice = a = b", "no equals sign" });
			// Set before loading, and still there after both loads, which shows LoadINI adds to
			// the values already held and a missing file changes nothing.
			_ini["Kept"] = "old";
			_ini.LoadINI(file);
			Assert.Equal("one", _ini["Key"]);
			Assert.Equal("first", _ini.Comments["Key"]);
			Assert.Equal("two", _ini["Plain"]);
			Assert.False(_ini.Comments.ContainsKey("Plain"));
			Assert.Equal(new[] { "Kept", "Key", "Plain" }, _ini.Keys);

			_ini.LoadINI(file + ".missing");
			Assert.Equal("old", _ini["Kept"]);
		}

		[Fact]
		public void SaveINIWritesPaddedColumnsThatLoadBack()
		{
			// The random folder does not exist yet, so SaveINI has to create it.
			string file = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "SCLS.ini");
			_ini.AddCommentedValue("K", "1", "comment");
			_ini["LongKey"] = "long";
			_ini.SaveINI(file);
			// Keys are padded to the longest key ("LongKey", 7 characters) and values to the
			// longest value ("long", 4). A line with no comment ends at its value.
			Assert.Equal(new[] { "K       = 1    # comment", "LongKey = long" }, File.ReadAllLines(file));

			_ini.Clear();
			_ini.Comments.Clear();
			_ini.LoadINI(file);
			Assert.Equal("1", _ini["K"]);
			Assert.Equal("comment", _ini.Comments["K"]);
			Assert.Equal("long", _ini["LongKey"]);
		}

		[Fact]
		public void GetIntegerAndGetLongGiveZeroForMissingOrNonNumericValues()
		{
			// 5000000000 is above int.MaxValue (2147483647), so only GetLong reads it and
			// GetInteger gives 0.
			_ini["Number"] = "5000000000";
			_ini["Text"] = "abc";
			Assert.Equal(5000000000, _ini.GetLong("Number"));
			Assert.Equal(0, _ini.GetInteger("Number"));
			Assert.Equal(0, _ini.GetInteger("Text"));
			Assert.Equal(0, _ini.GetLong("Text"));
			Assert.Equal(0, _ini.GetInteger("Missing"));
			Assert.Equal(0, _ini.GetLong("Missing"));
		}
	}
}
