/*
 * These tests run the built report and export programs as separate processes against the stub WSUS
 * server, each in its own temporary folder with an XML data file written there. One rich fixture
 * and one near-empty fixture drive the tests. Run starts the program, captures its standard output
 * and requires exit code 0. The tests then check either the printed sections or the tab-separated
 * or XML file the program wrote into the folder. Times in the fixture are written relative to Now,
 * so the expected text is built from the same Ago values.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

// Each test starts a program as its user does, with WSUS_SERVER_DATA naming a data file of its own.
public class ProgramTests : IDisposable
{
    /// <summary>
    /// Now is cut to whole seconds because the fixture writes times with the sortable "s" format,
    /// which drops fractions; 10:15:30.7 becomes 10:15:30, so a parsed time prints exactly as
    /// Ago(n) does in the expected strings.
    /// </summary>
    static readonly DateTime Now = new DateTime(DateTime.Now.Ticks / TimeSpan.TicksPerSecond * TimeSpan.TicksPerSecond);
    static DateTime Ago(int days) => Now.AddDays(-days);

    /// <summary>
    /// Computer c1 names the Servers group, and c2 and c3 name Desks; each computer names one
    /// group.
    /// </summary>
    const string Servers = "6b000000-0000-0000-0000-000000000001", Desks = "6b000000-0000-0000-0000-000000000002";
    /// <summary>
    /// This id must equal the stub's ComputerTargetGroupId.AllComputers, because only that group is
    /// treated as holding every computer (3 here) rather than the computers that name it.
    /// </summary>
    const string AllComputers = "a0a0a0a0-0000-0000-0000-000000000001";
    const string Update1 = "0d000000-0000-0000-0000-000000000001", Update2 = "0d000000-0000-0000-0000-000000000002",
        Update3 = "0d000000-0000-0000-0000-000000000003";

    /// <summary>
    /// The fixture gives three updates, three computers and three groups. Update Two has no
    /// approvals and no IsApproved, so it yields no approval rows. Every value is an attribute
    /// named like the member that reads it, and lists use ';'.
    /// </summary>
    static readonly string ServerData = $@"<UpdateServer ComponentsWithErrors='Database'>
  <Status UpdateCount='3' ApprovedUpdateCount='2' ComputerTargetCount='3' CustomComputerTargetGroupCount='2' />
  <Configuration UseProxy='true' ProxyName='proxy.test' ProxyServerPort='3128' EnabledUpdateLanguages='en;fr'
    ServerId='5e000000-0000-0000-0000-000000000009' IsReplicaServer='true' TargetingMode='Server' />
  <Subscription UpdateClassifications='c1a55000-0000-0000-0000-000000000002'>
    <LastSynchronization StartTime='{Ago(2):s}' Result='Succeeded'>
      <UpdateError UpdateId='{Update2}' Error='FileDownloadError' ErrorText='No content' />
    </LastSynchronization>
    <Event CreationDate='{Ago(2):s}' Message='Synchronization completed' />
    <Category Title='Windows 7' />
  </Subscription>
  <InstallApprovalRule Enabled='true' UpdateClassifications='c1a55000-0000-0000-0000-000000000001' ComputerTargetGroups='{Servers}' />
  <ScanApprovalRule Enabled='false' />
  <Classification Id='c1a55000-0000-0000-0000-000000000001' Title='Critical Updates' />
  <Classification Id='c1a55000-0000-0000-0000-000000000002' Title='Security Updates' />
  <Group Id='{AllComputers}' Name='All Computers' />
  <Group Id='{Servers}' Name='Servers' />
  <Group Id='{Desks}' Name='Desks' />
  <Update Id='{Update1}' Title='Update One' KnowledgebaseArticles='111111' SecurityBulletins='MS09-001' ProductTitles='Windows 7'
    UpdateClassificationId='c1a55000-0000-0000-0000-000000000002' IsApproved='true' IsLatestRevision='true' PublicationState='Published'>
    <Approval Id='a9000000-0000-0000-0000-000000000001' ComputerTargetGroupId='{Servers}' Action='Install' State='Latest'
      CreationDate='{Ago(5):s}' Deadline='{Ago(1):s}' AdministratorName='CORP\admin' />
    <Approval Id='a9000000-0000-0000-0000-000000000002' ComputerTargetGroupId='{Desks}' Action='NotApproved' State='Latest' CreationDate='{Ago(4):s}' />
  </Update>
  <Update Id='{Update2}' Title='Update Two' KnowledgebaseArticles='222222' UpdateClassificationId='c1a55000-0000-0000-0000-000000000001' />
  <Update Id='{Update3}' Title='Update Three' KnowledgebaseArticles='333333;333334' UpdateClassificationId='c1a55000-0000-0000-0000-000000000001'
    IsApproved='true' IsSuperseded='true' PublicationState='Expired'>
    <Approval Id='a9000000-0000-0000-0000-000000000003' ComputerTargetGroupId='{AllComputers}' Action='Install' State='Obsolete' CreationDate='{Ago(3):s}' />
  </Update>
  <Computer Id='c1' FullDomainName='srv.test' IPAddress='192.0.2.1' LastReportedStatusTime='{Ago(1):s}' LastSyncTime='{Ago(1):s}' ComputerTargetGroupId='{Servers}'>
    <OSInfo><Version Major='6' Minor='1' Build='7601' ServicePackMajor='1' /></OSInfo>
    <Installation UpdateId='{Update1}' UpdateInstallationState='Installed' />
    <Installation UpdateId='{Update2}' UpdateInstallationState='NotApplicable' />
    <Installation UpdateId='{Update3}' UpdateInstallationState='Failed' />
    <Event CreationDate='{Ago(3):s}' UpdateId='{Update1}' Status='Succeeded' ErrorCode='0' />
    <Event CreationDate='{Ago(2):s}' UpdateId='{Update3}' Status='Failed' ErrorCode='-111' />
    <Event CreationDate='{Ago(1):s}' UpdateId='{Update3}' Status='FailedOrRequiresAdministratorAction' ErrorCode='-222' />
  </Computer>
  <Computer Id='c2' FullDomainName='desk.test' IPAddress='192.0.2.2' LastReportedStatusTime='{Ago(10):s}' LastSyncTime='{Ago(10):s}' ComputerTargetGroupId='{Desks}'>
    <OSInfo><Version Major='5' Minor='1' Build='2600' ServicePackMajor='3' /></OSInfo>
    <Installation UpdateId='{Update1}' UpdateInstallationState='InstalledPendingReboot' />
    <Installation UpdateId='{Update2}' UpdateInstallationState='Downloaded' />
    <Installation UpdateId='{Update3}' UpdateInstallationState='NotInstalled' />
  </Computer>
  <Computer Id='c3' FullDomainName='old.test' IPAddress='192.0.2.3' LastReportedStatusTime='{Ago(40):s}' LastSyncTime='{Ago(40):s}' ComputerTargetGroupId='{Desks}'>
    <OSInfo><Version Major='5' Minor='1' Build='2600' ServicePackMajor='2' /></OSInfo>
    <Installation UpdateId='{Update1}' UpdateInstallationState='Unknown' />
  </Computer>
</UpdateServer>";

    /// <summary>
    /// Subscription and LastSynchronization must be present because their event, category and
    /// update-error lists are read as child elements, which needs the element itself. Absent
    /// attributes read as defaults, so counts are 0, lists are empty and both rules are disabled.
    /// </summary>
    const string EmptyServerData = @"<UpdateServer>
  <Status /><Configuration />
  <Subscription><LastSynchronization /></Subscription>
  <InstallApprovalRule /><ScanApprovalRule />
</UpdateServer>";

    /// <summary>
    /// xUnit makes a new instance for every test, so each test gets a fresh folder; it is also the
    /// working folder, so relative output names land inside it.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("wsus-tests").FullName;

    /// <summary>
    /// Deletion is recursive, so output files written by the programs go with the folder.
    /// </summary>
    public void Dispose() => Directory.Delete(dir, true);

    string DataFile(string xml)
    {
        // Each call writes to the same name, server.xml. WrongArgumentsPrintTheSyntax relies on it
        // being the only file in the folder.
        string path = Path.Combine(dir, "server.xml");
        File.WriteAllText(path, xml);
        return path;
    }

    /// <summary>Starts the built program in the test's folder with the data file (null: WSUS_SERVER_DATA unset) and returns what it prints.</summary>
    string Run(string program, string dataFile, params string[] args)
    {
        // The program's .dll is expected beside the test assembly and is started through the
        // dotnet host; only standard output is captured.
        ProcessStartInfo info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, WorkingDirectory = dir };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, program + ".dll"));
        foreach (string arg in args)
            info.ArgumentList.Add(arg);
        // The inherited variable is removed first, so a null dataFile leaves it unset even when
        // the test runner's own environment defines it.
        info.Environment.Remove("WSUS_SERVER_DATA");
        if (dataFile != null)
            info.Environment["WSUS_SERVER_DATA"] = dataFile;
        using Process process = Process.Start(info);
        // Standard output is read to the end before WaitForExit. Waiting first could block both
        // processes once the pipe buffer fills.
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // Every case, including wrong arguments and a missing server, must end with exit code 0.
        Assert.Equal(0, process.ExitCode);
        return output;
    }

    [Theory]
    [InlineData("WSUS3_BasicInfo")]
    [InlineData("WSUS_BasicInfo")]
    public void ServerReportPrintsEachSectionFromTheServer(string program)
    {
        // Sections are separated by lines holding only "===". The 11 sections expected here mean
        // 10 separator lines.
        string[] sections = Run(program, DataFile(ServerData)).Split(Environment.NewLine + "===" + Environment.NewLine);

        Assert.Equal(11, sections.Length);
        Assert.Contains("Server Name: " + Environment.MachineName, sections[0]);
        Assert.Contains("  Updates: 3" + Environment.NewLine + "    Approved Updates: 2", sections[1]);
        Assert.Contains("COMPONENTS WITH ERRORS" + Environment.NewLine + Environment.NewLine + "  Database", sections[2]);
        Assert.Contains("  Proxy Name: proxy.test", sections[3]);
        // The languages come from the list "en;fr" and are each followed by a space, hence the
        // trailing space.
        Assert.Contains("  Enabled Update Languages: en fr ", sections[3]);
        Assert.Contains("  Server ID: 5e000000-0000-0000-0000-000000000009", sections[3]);
        // The sync error names Update Two's id, and the report shows that update's title rather
        // than the id.
        Assert.Contains("Last synch failed to get updates:" + Environment.NewLine + "  Update ID: Update Two", sections[4]);
        Assert.Contains(Ago(2) + " Synchronization completed", sections[4]);
        Assert.Contains("  UPDATE CATEGORIES:" + Environment.NewLine + "    Windows 7", sections[4]);
        Assert.Contains("  UPDATE CLASSIFICATIONS" + Environment.NewLine + "    Security Updates", sections[4]);
        Assert.Contains("Is enabled: True" + Environment.NewLine + Environment.NewLine + "  Update Classifications: Critical Updates " +
            Environment.NewLine + "  Computer Groups: Servers ", sections[5]);
        Assert.Contains("Is enabled: False" + Environment.NewLine + Environment.NewLine + "  Update Classifications: none" +
            Environment.NewLine + "  Computer Groups: none", sections[5]);
        // Computers last reported 1, 10 and 40 days ago. This list catches the 10- and 40-day ones
        // but not srv.test, and the next section catches only the 40-day one.
        Assert.Contains("  desk.test last checked in: " + Ago(10), sections[6]);
        Assert.Contains("  old.test last checked in: " + Ago(40), sections[6]);
        Assert.Contains("  Total: 2", sections[6]);
        Assert.DoesNotContain("srv.test", sections[6]);
        Assert.Contains("  old.test", sections[7]);
        Assert.DoesNotContain("desk.test", sections[7]);
        Assert.Contains("  Total: 1", sections[7]);
        // All Computers counts all 3 computers. Desks counts the 2 that name it.
        Assert.Contains("  Target Group: All Computers" + Environment.NewLine + "    Number of computers in group: 3", sections[8]);
        Assert.Contains("  Target Group: Desks" + Environment.NewLine + "    Number of computers in group: 2", sections[8]);
        Assert.DoesNotContain("Computer:", sections[8]);
        // The OS text is Build:Major.Minor SP ServicePackMajor.ServicePackMinor; ServicePackMinor
        // is absent in the fixture and reads 0.
        Assert.Contains("    Computer: srv.test  (192.0.2.1) Stats:" + Ago(1) + " Sync:" + Ago(1) + " (7601:6.1SP1.0)", sections[9]);
        // Six entries means one per computer under each group: All Computers 3 + Servers 1 + Desks
        // 2 = 6.
        Assert.Equal(6, sections[9].Split("Computer: ").Length - 1);
    }

    [Theory]
    [InlineData("WSUS3_BasicInfo")]
    [InlineData("WSUS_BasicInfo")]
    public void ServerReportSaysNoneForAnEmptyServer(string program)
    {
        // With no computers, groups or components, each list must print a None line instead of
        // staying empty.
        string output = Run(program, DataFile(EmptyServerData));

        Assert.Contains("COMPONENTS WITH ERRORS" + Environment.NewLine + Environment.NewLine + "  None.", output);
        Assert.Contains("Last synch got all updates!", output);
        // Splitting into 3 parts means the text "):" followed by a blank line and "  None" appears
        // exactly twice.
        Assert.Equal(3, output.Split("):" + Environment.NewLine + Environment.NewLine + "  None" + Environment.NewLine).Length);
        Assert.Contains("COMPUTER TARGETING GROUPS:" + Environment.NewLine + Environment.NewLine + "  None", output);
        Assert.Contains("CLIENT COMPUTER LIST" + Environment.NewLine + Environment.NewLine + "  None", output);
    }

    [Fact]
    public void ApprovalStatusWritesOneRowPerApproval()
    {
        // The program takes only the output file name. Because the working folder is the test
        // folder, the file lands there.
        Run("WSUS_ApprovalStatus", DataFile(ServerData), "approvals.tsv");
        string output = Path.Combine(dir, "approvals.tsv");

        // The bytes FF FE are the UTF-16 little-endian byte order mark, so the file must be
        // written in that encoding.
        Assert.Equal(new byte[] { 0xFF, 0xFE }, File.ReadAllBytes(output).Take(2));
        string[] lines = File.ReadAllLines(output);
        // The file has a header plus one row per approval: two for Update One, one for Update
        // Three and none for Update Two.
        Assert.Equal(4, lines.Length);
        Assert.Equal("Classification\tMSRC Bulletin\tKB Article\tTitle\tProduct\tComputer Target Group\tIs Approved\tApproval Action\t" +
            "Approval State\tPublication State\tApproval Date\tApproval Administrator\tApproval Deadline\tIsLatestRevision\tIsSuperseded\t" +
            "Approval GUID\tUpdate GUID", lines[0]);
        Assert.Equal("Security Updates\tMS09-001\t111111\tUpdate One\tWindows 7\tServers\tTrue\tInstall\tLatest\tPublished\t" + Ago(5) +
            "\tCORP\\admin\t" + Ago(1) + "\tTrue\tFalse\ta9000000-0000-0000-0000-000000000001\t" + Update1, lines[1]);
        Assert.StartsWith("Security Updates\tMS09-001\t111111\tUpdate One\tWindows 7\tDesks\tTrue\tNotApproved\tLatest\tPublished\t" + Ago(4), lines[2]);
        // Update Three has no bulletins or products, so those fields are empty, and its two KB
        // articles are joined with "; ". Its absent Deadline and AdministratorName print as
        // default(DateTime) and an empty field.
        Assert.Equal("Critical Updates\t\t333333; 333334\tUpdate Three\t\tAll Computers\tTrue\tInstall\tObsolete\tExpired\t" + Ago(3) +
            "\t\t" + default(DateTime) + "\tFalse\tTrue\ta9000000-0000-0000-0000-000000000003\t" + Update3, lines[3]);
    }

    [Fact]
    public void ClientStatusWritesOneRowPerApplicableUpdate()
    {
        // Column 8 is the installation state. The six rows are c1 Installed and Failed, c2
        // InstalledPendingReboot, Downloaded and NotInstalled, and c3 Unknown. c1's NotApplicable
        // record for Update Two gives no row.
        Assert.Contains("There are: 3 computers in the WSUS database.", Run("WSUS_ClientStatus", DataFile(ServerData), "clients.tsv"));

        string[] lines = File.ReadAllLines(Path.Combine(dir, "clients.tsv"));
        Assert.Equal("Computer Name\tComputer Target Group\tOperating System\tLast Reported Status Time\tLast Reported Synch Time\t" +
            "Computer IP Address\tKB Article\tMSRC Bulletin\tInstallation State\tUpdate GUID", lines[0]);
        Assert.Equal(new[] { "Installed", "Failed", "InstalledPendingReboot", "Downloaded", "NotInstalled", "Unknown" },
            lines.Skip(1).Select(l => l.Split('\t')[8]));
        // Each KB article and each bulletin is followed by a space, so a single value still ends
        // in one.
        Assert.Equal("srv.test\tServers\t7601 (6.1 Service Pack 1.0)\t" + Ago(1) + "\t" + Ago(1) + "\t192.0.2.1\t111111 \tMS09-001 \tInstalled\t" + Update1, lines[1]);
        // lines[5] is c2's third record, Update Three, whose two KB articles are separated by
        // spaces. It has no bulletin, so that field is empty.
        Assert.Equal("desk.test\tDesks\t2600 (5.1 Service Pack 3.0)\t" + Ago(10) + "\t" + Ago(10) + "\t192.0.2.2\t333333 333334 \t\tNotInstalled\t" + Update3, lines[5]);
    }

    [Fact]
    public void RollupExportWritesServerUpdatesGroupsAndComputers()
    {
        // The second argument is echoed into ServerData/ServerUrl unchanged.
        Run("WusRollupExport", DataFile(ServerData), "rollup.xml", "http://wsus.test/WsusAdmin");

        XElement rollup = XDocument.Load(Path.Combine(dir, "rollup.xml")).Root;
        Assert.Equal("RollupData", rollup.Name);
        XElement server = rollup.Element("ServerData");
        Assert.Equal("5e000000-0000-0000-0000-000000000009", server.Element("ServerId").Value);
        Assert.Equal("http://wsus.test/WsusAdmin", server.Element("ServerUrl").Value);
        Assert.Equal("True", server.Element("ServerIsReplica").Value);
        Assert.Equal(new[] { "Critical Updates", "Security Updates" },
            rollup.Elements("UpdateClassification").Select(c => c.Element("UpdateClassificationTitle").Value));

        XElement update1 = rollup.Elements("UpdateInfo").Single(u => u.Element("UpdateId").Value == Update1);
        Assert.Equal("Update One", update1.Element("Title").Value);
        Assert.Equal("c1a55000-0000-0000-0000-000000000002", update1.Element("UpdateClassificationId").Value);
        // After the first three child elements come seven counts in IUpdateSummary order:
        // Installed, InstalledPendingReboot, Failed, Downloaded, NotInstalled, NotApplicable,
        // Unknown. Update One has c1 Installed, c2 InstalledPendingReboot and c3 Unknown, giving
        // 1,1,0,0,0,0,1.
        Assert.Equal(new[] { "1", "1", "0", "0", "0", "0", "1" }, update1.Elements().Skip(3).Select(e => e.Value));

        // Groups and computers keep the order of their elements in the data file.
        Assert.Equal(new[] { (AllComputers, "All Computers"), (Servers, "Servers"), (Desks, "Desks") },
            rollup.Elements("TargetGroupInfo").Select(g => (g.Element("TargetGroupId").Value, g.Element("Name").Value)));

        XElement[] targets = rollup.Elements("TargetInfo").ToArray();
        Assert.Equal(new[] { "srv.test", "desk.test", "old.test" }, targets.Select(t => t.Element("FullDomainName").Value));
        Assert.Equal(new[] { Servers, Desks, Desks }, targets.Select(t => t.Element("TargetGroupId").Value));
        // c1's events carry error codes 0 (Succeeded), -111 (Failed) and -222
        // (FailedOrRequiresAdministratorAction), and -111 is the value expected. c2 has no events,
        // so no DetectionResult element is expected at all.
        Assert.Equal("-111", targets[0].Element("DetectionResult").Value);
        Assert.Null(targets[1].Element("DetectionResult"));
        // From the eighth child on come c1's totals in the same order as the update counts. c1 has
        // Update One Installed, Update Two NotApplicable and Update Three Failed, giving
        // 1,0,1,0,0,1,0.
        Assert.Equal(new[] { "1", "0", "1", "0", "0", "1", "0" }, targets[0].Elements().Skip(7).Select(e => e.Value));
    }

    [Theory]
    [InlineData("WSUS_ApprovalStatus", "", "Syntax: " + "\n" + "WSUS_ApprovalStatus <outputfile>")]
    [InlineData("WSUS_ClientStatus", "a.tsv b.tsv", "Syntax: WSUS_ClientStatus.exe outputfile")]
    [InlineData("WusRollupExport", "", "Usage: WusRollupExport.dll <Output-Xml-With-Path> <WsusAdminPageUrl>")]
    [InlineData("WusRollupExport", "a.xml", "Usage: WusRollupExport.dll <Output-Xml-With-Path> <WsusAdminPageUrl>")]
    [InlineData("WusRollupExport", "a.xml /?", "Usage: WusRollupExport.dll <Output-Xml-With-Path> <WsusAdminPageUrl>")]
    public void WrongArgumentsPrintTheSyntax(string program, string args, string syntax)
    {
        // An empty args string splits into no arguments at all. The data file is valid, so only
        // argument checking decides the output.
        string output = Run(program, DataFile(ServerData), args.Split(' ', StringSplitOptions.RemoveEmptyEntries));

        // The expected text is written with "\n" and turned into the platform's line break before
        // comparing.
        Assert.StartsWith(syntax.Replace("\n", Environment.NewLine), output);
        // No output file may be created when the syntax is printed.
        Assert.Equal(new[] { "server.xml" }, Directory.GetFiles(dir).Select(Path.GetFileName));
    }

    [Theory]
    [InlineData("WSUS3_BasicInfo", "This machine does not appear to be a WSUS Server.")]
    [InlineData("WSUS_ApprovalStatus", "This machine does not appear to be a WSUS Server.", "out.tsv")]
    [InlineData("WSUS_BasicInfo", "This machine does not appear to be a WSUS Server.")]
    [InlineData("WSUS_ClientStatus", "This machine does not appear to be a WSUS Server.", "out.tsv")]
    [InlineData("WusRollupExport", "WusRollupExport failed with the below exception!", "out.xml", "http://wsus.test/WsusAdmin")]
    public void NoServerPrintsTheProgramsMessage(string program, string message, params string[] args)
    {
        // A null data file leaves WSUS_SERVER_DATA unset, so connecting fails. Valid arguments are
        // passed so that each program gets past its argument checks to that point.
        string output = Run(program, null, args);

        Assert.Contains(message, output);
    }
}
