/*
 * Tests run the converter form's private DoConvert through reflection on a scratch ACCOUNT folder,
 * which holds one subfolder per account, each with a filter.xml. Each test wipes that folder, lays
 * out accounts with the helpers, runs the conversion and checks the files on disk. Old-format
 * files gain a byte-exact _BAK copy and are rewritten as version 1.6 with filter groups. Files
 * already at version 1.6, and accounts with no file, are left alone. Failures surface as
 * TargetInvocationException.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using Xunit;
using ConverterForm = FilterConverter2.FilterConverter2;

// One class, so the tests never share the ACCOUNT folder in parallel.
public class ConvertTests
{
	/// <summary>
	/// The folder sits one level above the startup folder, and ResetAccounts deletes it
	/// recursively, so each test starts with no accounts.
	/// </summary>
	static readonly string AccountDir = Path.Combine(Application.StartupPath, "..", "ACCOUNT");

	// Calls the form's own DoConvert, as okButton_Click does.
	static void DoConvert()
	{
		using (ConverterForm form = new ConverterForm())
		{
			// Invoke wraps anything DoConvert throws in TargetInvocationException, which is why
			// the failure test checks InnerException.
			typeof(ConverterForm).GetMethod("DoConvert", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, null);
		}
	}

	static string LayAccount(string name, string xml)
	{
		string dir = Path.Combine(AccountDir, name);
		Directory.CreateDirectory(dir);
		string file = Path.Combine(dir, "filter.xml");
		// A null xml creates only the folder, giving an account with no filter.xml; bytes are
		// written in Encoding.Default so the later byte comparisons use the same encoding.
		if (xml != null) File.WriteAllBytes(file, Encoding.Default.GetBytes(xml));
		return file;
	}

	static string OldFilter(string use, string name, string value, string condition, string notContain, string equation, string regex)
	{
		// In the old format every setting is a child element of Filter, and only Use is an
		// attribute.
		return "<Filter Use=\"" + use + "\"><HeaderName>" + name + "</HeaderName><HeaderValue>" + value +
			"</HeaderValue><Condition>" + condition + "</Condition><NotContainHeader>" + notContain +
			"</NotContainHeader><Equation>" + equation + "</Equation><Regex>" + regex + "</Regex></Filter>\n";
	}

	static void ResetAccounts()
	{
		if (Directory.Exists(AccountDir)) Directory.Delete(AccountDir, true);
	}

	static void AssertGroup(XmlDocument doc, string section, string groupName, string use, string[] values)
	{
		XmlElement group = (XmlElement)doc.SelectSingleNode("/Filters/" + section + "/FilterGroup[@Name='" + groupName + "']");
		Assert.NotNull(group);
		Assert.Equal(use, group.GetAttribute("Use"));
		Assert.Equal("0", group.GetAttribute("Combination"));
		XmlNodeList filters = group.SelectNodes("Filter");
		// Each old filter becomes a group of three filters. The first carries the old settings
		// with Use="True", and the other two are empty with Use="False". The group takes Use from
		// the old filter and has Combination "0".
		Assert.Equal(3, filters.Count);
		Assert.Equal("True", ((XmlElement)filters[0]).GetAttribute("Use"));
		string[] names = { "HeaderName", "HeaderValue", "Condition", "NotContainHeader", "Equation", "Regex" };
		for (int i = 0; i < names.Length; i++)
			Assert.Equal(values[i], filters[0].SelectSingleNode(names[i]).InnerText);
		for (int i = 1; i < 3; i++)
		{
			Assert.Equal("False", ((XmlElement)filters[i]).GetAttribute("Use"));
			Assert.False(filters[i].HasChildNodes);
		}
	}

	[Fact]
	public void ConvertsOldFilesAndLeavesOthersAlone()
	{
		ResetAccounts();
		// The second NotifyFilter is disabled, so its group gets Use "False" while that group's
		// first filter still reads "True".
		string old = "<Filters>\n<NotifyFilter>\n" +
			OldFilter("True", "From", "山田太郎", "2", "True", "False", "True") +
			OldFilter("False", "Subject", "sale", "1", "False", "True", "False") +
			"</NotifyFilter>\n<NotNotifyFilter>\n" +
			OldFilter("True", "To", "list@example.com", "3", "False", "False", "True") +
			"</NotNotifyFilter>\n<DeleteFilter>\n" +
			OldFilter("False", "X-Spam", "yes", "0", "True", "True", "False") +
			"</DeleteFilter>\n</Filters>\n";
		string oldFile = LayAccount("old", old);
		string newer = "<Filters version=\"1.6\"><NotifyFilter /></Filters>";
		string newFile = LayAccount("new", newer);
		string emptyDir = Path.GetDirectoryName(LayAccount("empty", null));

		DoConvert();

		Assert.Equal(Encoding.Default.GetBytes(old), File.ReadAllBytes(oldFile + "_BAK"));
		XmlDocument doc = new XmlDocument();
		doc.Load(oldFile);
		Assert.Equal("1.6", doc.DocumentElement.GetAttribute("version"));
		Assert.Equal(2, doc.SelectNodes("/Filters/NotifyFilter/FilterGroup").Count);
		// Group names are numbered from 1 within each section, so the NotNotifyFilter and
		// DeleteFilter groups both end in 1.
		AssertGroup(doc, "NotifyFilter", "通知フィルタ1", "True", new[] { "From", "山田太郎", "2", "True", "False", "True" });
		AssertGroup(doc, "NotifyFilter", "通知フィルタ2", "False", new[] { "Subject", "sale", "1", "False", "True", "False" });
		AssertGroup(doc, "NotNotifyFilter", "非通知フィルタ1", "True", new[] { "To", "list@example.com", "3", "False", "False", "True" });
		AssertGroup(doc, "DeleteFilter", "削除フィルタ1", "False", new[] { "X-Spam", "yes", "0", "True", "True", "False" });

		// A file that already has version="1.6" keeps its exact bytes and gets no backup.
		Assert.Equal(Encoding.Default.GetBytes(newer), File.ReadAllBytes(newFile));
		Assert.False(File.Exists(newFile + "_BAK"));
		Assert.Empty(Directory.GetFileSystemEntries(emptyDir));
	}

	[Fact]
	public void FailuresThrowAndLeaveTheFileAlone()
	{
		ResetAccounts();
		// With no ACCOUNT folder at all, the inner exception is DirectoryNotFoundException.
		TargetInvocationException missing = Assert.Throws<TargetInvocationException>(() => DoConvert());
		Assert.IsType<DirectoryNotFoundException>(missing.InnerException);

		// Condition "x" is not a number, so the inner exception is FormatException. The file must
		// keep its bytes and have no _BAK left beside it.
		string bad = "<Filters><NotifyFilter>" + OldFilter("True", "From", "a", "x", "False", "False", "False") + "</NotifyFilter></Filters>";
		string file = LayAccount("bad", bad);
		TargetInvocationException badCondition = Assert.Throws<TargetInvocationException>(() => DoConvert());
		Assert.IsType<FormatException>(badCondition.InnerException);
		Assert.Equal(Encoding.Default.GetBytes(bad), File.ReadAllBytes(file));
		Assert.False(File.Exists(file + "_BAK"));
	}
}
