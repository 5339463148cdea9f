namespace Cls.Tests;

public class ZapretFixTests
{
	[Fact]
	public void ParseExcludeListPaths_ReadsQuotedAndPlainInOrder()
	{
		// A quoted path keeps its space, and --new only separates sections.
		var paths = ZapretFix.ParseExcludeListPaths("winws.exe --hostlist-exclude=\"C:\\my lists\\a.txt\" --new --hostlist-exclude=lists\\b.txt --x");
		Assert.Equal(new[] { "C:\\my lists\\a.txt", "lists\\b.txt" }, paths);
		// A blank command line gives an empty list.
		Assert.Empty(ZapretFix.ParseExcludeListPaths(" "));
	}

	[Fact]
	public void ParseExecutablePath_TakesFirstToken()
	{
		Assert.Equal("C:\\z ap\\bin\\winws.exe", ZapretFix.ParseExecutablePath("  \"C:\\z ap\\bin\\winws.exe\" --wf-tcp=443"));
		Assert.Equal("winws.exe", ZapretFix.ParseExecutablePath("winws.exe --wf-tcp=443"));
		Assert.Null(ZapretFix.ParseExecutablePath(""));
	}

	[Fact]
	public void HasUnexcludableTcpSection_OnlyFor443SectionWithoutExcludeOrTarget()
	{
		// A section counts only if its TCP filter takes in port 443, by list or range (4430 does
		// not). It must also have neither an exclude list nor a hostlist. Sections split by --new
		// are judged one by one.
		Assert.True(ZapretFix.HasUnexcludableTcpSection("w --filter-tcp=80,443 --dpi-desync=fake"));
		Assert.True(ZapretFix.HasUnexcludableTcpSection("w --filter-tcp=1-1000 --dpi-desync=fake"));
		Assert.False(ZapretFix.HasUnexcludableTcpSection("w --filter-tcp=4430 --dpi-desync=fake"));
		Assert.False(ZapretFix.HasUnexcludableTcpSection("w --filter-tcp=443 --hostlist-exclude=x.txt"));
		Assert.False(ZapretFix.HasUnexcludableTcpSection("w --filter-tcp=443 --hostlist=list.txt"));
		Assert.True(ZapretFix.HasUnexcludableTcpSection("w --filter-tcp=443 --ipset=ip.txt --new --filter-tcp=443 --dpi-desync=fake"));
	}

	[Fact]
	public void ResolveExcludePath_RelativeTriesAboveBinThenBin()
	{
		var root = Directory.CreateTempSubdirectory("zapret").FullName;
		var bin = Path.Combine(root, "bin");
		Directory.CreateDirectory(Path.Combine(bin, "lists"));
		var exe = Path.Combine(bin, "winws.exe");
		var inBin = Path.Combine(bin, "lists", "x.txt");
		File.WriteAllText(inBin, "");
		Assert.Equal(inBin, ZapretFix.ResolveExcludePath(Path.Combine("lists", "x.txt"), exe));

		Directory.CreateDirectory(Path.Combine(root, "lists"));
		var above = Path.Combine(root, "lists", "x.txt");
		File.WriteAllText(above, "");
		// Once a copy exists above bin as well, it wins over the one in bin.
		Assert.Equal(above, ZapretFix.ResolveExcludePath(Path.Combine("lists", "x.txt"), exe));

		Assert.Null(ZapretFix.ResolveExcludePath("missing.txt", exe));
		// Without an executable path no relative path can be resolved.
		Assert.Null(ZapretFix.ResolveExcludePath("lists/x.txt", null!));
		// An absolute path comes back as is, even if the file does not exist.
		Assert.Equal(Path.Combine(root, "nowhere.txt"), ZapretFix.ResolveExcludePath(Path.Combine(root, "nowhere.txt"), exe));
	}

	[Fact]
	public void GetMissingDomains_IgnoresCaseCommentsAndCrLf()
	{
		// The first domain appears only in upper case and the second only in a comment. So only
		// the second counts as missing, with all the rest.
		var content = "# " + ZapretFix.Domains[1] + "\r\n" + ZapretFix.Domains[0].ToUpperInvariant() + "\r\n";
		var missing = ZapretFix.GetMissingDomains(content);
		Assert.DoesNotContain(ZapretFix.Domains[0], missing);
		Assert.Equal(ZapretFix.Domains.Length - 1, missing.Count);
		Assert.Equal(ZapretFix.Domains[1], missing[0]);
	}

	[Fact]
	public void BuildPatchedContent_AppendsBlockOrFillsExistingOne()
	{
		var patched = ZapretFix.BuildPatchedContent("a.com");
		// The block is appended after the existing lines, all ending in CRLF.
		Assert.StartsWith("a.com\r\n" + ZapretFix.MarkerBegin + "\r\n", patched);
		Assert.EndsWith(ZapretFix.MarkerEnd + "\r\n", patched);
		Assert.Empty(ZapretFix.GetMissingDomains(patched));
		// Null means the content already holds every domain and needs no write.
		Assert.Null(ZapretFix.BuildPatchedContent(patched));

		var partial = ZapretFix.MarkerBegin + "\r\n" + ZapretFix.Domains[0] + "\r\n" + ZapretFix.MarkerEnd + "\r\ntail\r\n";
		var filled = ZapretFix.BuildPatchedContent(partial);
		// A partial block is filled in place, with no second begin marker and the text after it
		// kept.
		Assert.Single(System.Text.RegularExpressions.Regex.Matches(filled, System.Text.RegularExpressions.Regex.Escape(ZapretFix.MarkerBegin)));
		Assert.EndsWith(ZapretFix.MarkerEnd + "\r\ntail\r\n", filled);
		Assert.Empty(ZapretFix.GetMissingDomains(filled));
	}

	[Fact]
	public void RemoveOurBlock_CutsOnlyTheBlock()
	{
		var content = "x.com\r\n" + ZapretFix.MarkerBegin + "\r\nd\r\n" + ZapretFix.MarkerEnd + "\r\n\r\ny.com\r\n";
		// The block and the blank line after it go, and the other lines stay.
		Assert.Equal("x.com\r\ny.com\r\n", ZapretFix.RemoveOurBlock(content));
		Assert.Null(ZapretFix.RemoveOurBlock("x.com\r\n"));
		// A begin marker without an end leaves the content untouched.
		Assert.Null(ZapretFix.RemoveOurBlock(ZapretFix.MarkerBegin + " no end"));
	}

	[Fact]
	public void ApplyThenRevert_PatchesFilesKeepsBackupAndRestoresText()
	{
		var dir = Directory.CreateTempSubdirectory("zapret-lists").FullName;
		var file = Path.Combine(dir, "list-exclude-user.txt");
		File.WriteAllText(file, "own.example\r\n");
		// The state is built by hand so no running winws is needed.
		var state = new ZapretFix.ZapretState { State = ZapretFix.EState.NeedFix };
		state.ExcludeFiles.Add(file);

		var applied = ZapretFix.Apply(state);
		Assert.True(applied.Success);
		Assert.Equal(new[] { file }, applied.PatchedFiles);
		Assert.Empty(ZapretFix.GetMissingDomains(File.ReadAllText(file)));
		// The backup keeps the text from before patching.
		Assert.Equal("own.example\r\n", File.ReadAllText(file + ".bak"));

		var again = ZapretFix.Apply(state);
		Assert.True(again.Success);
		Assert.False(again.Changed);

		var reverted = ZapretFix.Revert(state);
		Assert.True(reverted.Success);
		// Revert gives back the exact original text.
		Assert.Equal("own.example\r\n", File.ReadAllText(file));
	}

	[Fact]
	public void Apply_WithoutFiles_Fails()
	{
		var result = ZapretFix.Apply(new ZapretFix.ZapretState());
		Assert.False(result.Success);
		Assert.False(string.IsNullOrEmpty(result.Error));
	}

	[Fact]
	public void Detect_WithoutWinws_IsNotRunning()
	{
		// Holds only while no winws process runs on the test machine.
		var state = ZapretFix.Detect();
		Assert.Equal(ZapretFix.EState.NotRunning, state.State);
		Assert.False(state.IsRunning);
	}
}
