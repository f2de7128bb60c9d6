/*
 * Connects to the WSUS server through AdminProxy and writes one tab-separated row per
 * computer-and-update installation record to the file named on the command line. Main checks the
 * arguments and catches every exception; Main2 opens the writer and closes it whatever happens.
 * GatherClientInfo writes the header, then fills a ClientUpdate for each record and passes it to
 * WriteOutput, which drops NotApplicable records. Progress is shown on the console as the records
 * are read.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.UpdateServices.Administration;
using System.IO;

namespace WSUS_ClientStatus
{
    /// <summary>
    /// Holds the data for one output row; every field except UpdateID and UpdateInstallationState
    /// is already formatted as text.
    /// </summary>
    public class ClientUpdate
    {
	public string ComputerName;
	public string ComputerTargetGroup;
	public string ComputerIPAddress;
	public string ComputerLastReportedStatusTime;
	public string ComputerLastSynchTime;
	public string ComputerOS;

	public Guid UpdateID;
	public string UpdateKBArticle;
	public string UpdateBulletin;
	public string InstallDate;
	public UpdateInstallationState UpdateInstallationState;
    }

    class ClientStatusReporter
    {
	/// <summary>
	/// Chooses which message Main prints when an exception reaches it; Main2 sets it.
	/// </summary>
	private static bool IsWSUSServer = false;

	[STAThread]
        static void Main(string[] args)
        {
	    try
	    {
		// Exactly one argument is accepted; with none or several, only the syntax line is printed
		// and no file is created.
		if( args.Length != 1 )
		{
		    PrintSyntax();
		    return;
		}
		Main2( args[0] );
	    }
	    catch(Exception e)
	    {
		if( IsWSUSServer )
		{
		    Console.WriteLine("An unhandled error occurred during the execution of the program.");
		    Console.WriteLine( e.Message );
		    Console.WriteLine("Stack trace:");
		    Console.WriteLine(e.StackTrace);
		}
		else
		{
		    Console.WriteLine("This machine does not appear to be a WSUS Server.  No data collected.");
		}
	    }
	}

	static void PrintSyntax()
	{
	    Console.WriteLine("Syntax: WSUS_ClientStatus.exe outputfile");
	}

	static void Main2( string strOutputFile )
	{
	    IUpdateServer myServer = AdminProxy.GetUpdateServer();
	    // Set once the server is reached so that a failure after this point is reported with its
	    // stack trace; a failure before it, such as the connection itself, is reported as "not a
	    // WSUS server".
	    IsWSUSServer = true;
	    StreamWriter myWriter;
	    try
	    {
		// Overwrites any existing file and writes UTF-16 with a byte order mark.
		myWriter = new StreamWriter( strOutputFile, false, Encoding.Unicode );
	    }
	    catch(Exception e)
	    {
		Console.WriteLine("Exception occurred trying to open output file.");
		Console.WriteLine(e.Message);
		return;
	    }
	    // An exception thrown while gathering closes the file, keeping the rows written so far,
	    // and reaches the catch in Main.
	    try
	    {
		GatherClientInfo( myServer, myWriter );
	    }
	    finally
	    {
		myWriter.Close();
	    }
        }

	static void GatherClientInfo( IUpdateServer myServer, StreamWriter myWriter )
	{
	    PrintHeader( myWriter );
	    ComputerTargetCollection clients = myServer.GetComputerTargets();
	    int NumClients = clients.Count;
	    int clientnum = 0;
	    int updatenum = 0;
	    Console.WriteLine("There are: " + NumClients + " computers in the WSUS database." );
	    foreach( IComputerTarget client in clients )
	    {
		clientnum++;
		// Restarts the spinner for each computer.
		updatenum = 0;
		Console.WriteLine("Collecting information about computer " + clientnum + " of " + NumClients + " (" + client.FullDomainName + ")" );
		Console.WriteLine("Press CTRL+C to cancel collection of WSUS client computer information.");
		// Gives the spinner a first character for its first backspace to erase.
		Console.Write(" ");
		foreach( IUpdateInstallationInfo updateinstall in client.GetUpdateInstallationInfoPerUpdate() )
		{
		    updatenum++;
		    // Each record overwrites the previous spinner character, so it turns in place: records
		    // 1, 2, 3, 4 show \, -, /, | and then repeat.
		    switch (updatenum % 4)
		    {
			case 0:
			    Console.Write("\b|");
			    break;
			case 1:
			    Console.Write("\b\\");
			    break;
			case 2:
			    Console.Write("\b-");
			    break;
			case 3:
			    Console.Write("\b/");
			    break;
		    }
		    // Every ClientUpdate repeats the computer fields, so each row stands alone.
		    ClientUpdate myComputerUpdate = new ClientUpdate();
		    myComputerUpdate.ComputerName = client.FullDomainName;
		    myComputerUpdate.ComputerIPAddress = client.IPAddress.ToString();
		    myComputerUpdate.ComputerLastReportedStatusTime = client.LastReportedStatusTime.ToString();
		    myComputerUpdate.ComputerLastSynchTime = client.LastSyncTime.ToString();

		    IComputerTargetGroup myGroup = client.GetComputerTargetGroup();
		    myComputerUpdate.ComputerTargetGroup = myGroup.Name;
		    OSVersion os = client.OSInfo.Version;
		    // With Build 7601, version 6.1 and service pack 1.0, this gives "7601 (6.1 Service
		    // Pack 1.0)".
		    myComputerUpdate.ComputerOS = os.Build + " (" + os.Major +
			"." + os.Minor + " Service Pack " + os.ServicePackMajor +
			"." + os.ServicePackMinor + ")";

		    IUpdate update = updateinstall.GetUpdate();
		    // The field starts out null, and concatenating null adds nothing. Articles "123" and
		    // "456" give "123 456 " with a trailing space. An update with no articles leaves null,
		    // which is written as an empty column.
		    foreach( string kb in update.KnowledgebaseArticles )
		    {
			myComputerUpdate.UpdateKBArticle = myComputerUpdate.UpdateKBArticle + kb + " ";
		    }
		    foreach( string bulletin in update.SecurityBulletins )
		    {
			myComputerUpdate.UpdateBulletin = myComputerUpdate.UpdateBulletin + bulletin + " ";
		    }
		    // The state is copied here so that WriteOutput can filter on it.
		    myComputerUpdate.UpdateInstallationState = updateinstall.UpdateInstallationState;
		    myComputerUpdate.UpdateID = update.Id.UpdateId;

		    // Records are written one at a time, so rows already written stay in the file if a
		    // later record fails.
		    WriteOutput( myComputerUpdate, myWriter );
		}
		Console.WriteLine("");
	    }
	}

	static void WriteOutput( ClientUpdate myComputerUpdate, StreamWriter myWriter )
	{
	    // NotApplicable records are skipped here, but they still count toward the spinner and the
	    // console progress.
	    if( myComputerUpdate.UpdateInstallationState != UpdateInstallationState.NotApplicable )
	    {
		myWriter.Write( myComputerUpdate.ComputerName );
		myWriter.Write("\t");
		myWriter.Write( myComputerUpdate.ComputerTargetGroup );
		myWriter.Write("\t");
		myWriter.Write( myComputerUpdate.ComputerOS );
		myWriter.Write("\t");
		myWriter.Write( myComputerUpdate.ComputerLastReportedStatusTime );
		myWriter.Write("\t");
		myWriter.Write( myComputerUpdate.ComputerLastSynchTime );
		myWriter.Write("\t");
		myWriter.Write( myComputerUpdate.ComputerIPAddress );
		myWriter.Write("\t");
		myWriter.Write( myComputerUpdate.UpdateKBArticle );
		myWriter.Write("\t");
		myWriter.Write( myComputerUpdate.UpdateBulletin );
		myWriter.Write("\t");
		// The enum is written by its member name.
		myWriter.Write( myComputerUpdate.UpdateInstallationState );
		myWriter.Write("\t");
		myWriter.Write( myComputerUpdate.UpdateID );
		myWriter.WriteLine();
	    }
	}

	/// <summary>
	/// These column names must match the order of the fields written by WriteOutput.
	/// </summary>
	static void PrintHeader( StreamWriter myWriter )
	{
	    myWriter.Write("Computer Name");
	    myWriter.Write("\t");
	    myWriter.Write("Computer Target Group");
	    myWriter.Write("\t");
	    myWriter.Write("Operating System");
	    myWriter.Write("\t");
	    myWriter.Write("Last Reported Status Time");
	    myWriter.Write("\t");
	    myWriter.Write("Last Reported Synch Time");
	    myWriter.Write("\t");
	    myWriter.Write("Computer IP Address");
	    myWriter.Write("\t");
	    myWriter.Write("KB Article");
	    myWriter.Write("\t");
	    myWriter.Write("MSRC Bulletin");
	    myWriter.Write("\t");
	    myWriter.Write("Installation State");
	    myWriter.Write("\t");
	    myWriter.Write("Update GUID");
	    myWriter.WriteLine();
	}
    }
}
