using System;
using System.IO;
using System.Text;
using Microsoft.UpdateServices.Administration;

namespace WSUS_PatchStatus
{
	/// <summary>
	/// Exports the approval status of the updates on the local WSUS server.
	/// </summary>
	partial class ApprovalExporter
	{
		/// <summary>
		/// The main entry point for the WSUS approvalstatus application
		/// </summary>
		[STAThread]
		static void Main(string[] args)
		{
			try
			{
				// Before anything else, ensure the cmd.exe syntax was used to execute this program
				if (args.Length != 1)
				{
					PrintSyntax();
					return;
				}

				Main2(args[0]);
			}
			catch
			{
				// IsWSUSServer is true once Main2 has reached the server, so a failure to connect
				// reports that the machine is not a WSUS server.
				if (IsWSUSServer)
				{
					System.Console.WriteLine("An unhandled error occurred during the execution of the program.");
				}
				else
				{
					System.Console.WriteLine("This machine does not appear to be a WSUS Server.  No data collected.");
				}
			}
			
		}

		
		/// <summary>
		/// records whether or not the machine where the tool is running is a WSUS server
		/// </summary>
		private static bool IsWSUSServer = false;

		private static void Main2(string strOutputFile )
		{
			// Get a reference to the local update server.
			IUpdateServer wus = null;
			System.Console.WriteLine("Connecting to the local WSUS Server...");
			// GetUpdateServer with no arguments targets the local machine; a throw here ends up in
			// the catch in Main.
			wus = AdminProxy.GetUpdateServer();
			// Set once connected, so the catch in Main treats any later failure as a general error
			// rather than reporting that the machine is not a WSUS server.
			IsWSUSServer = true;

			StreamWriter myWriter;
			try {
				// Overwrites any existing file (append is false) and writes UTF-16 text.
				myWriter = new StreamWriter(strOutputFile, false, System.Text.Encoding.Unicode);
			}
			catch (Exception e) {
				System.Console.WriteLine("Exception occurred trying to open output file.");
				System.Console.WriteLine(e.Message);
				return;
			}
			// An exception from GatherApprovalInfo closes the file, keeping the rows written so
			// far, and reaches the catch in Main.
			try {
				GatherApprovalInfo(wus, myWriter);
			}
			finally {
				myWriter.Close();
			}
		}

		

		/// <summary>
		/// Prints the header line for the patch report
		/// </summary>
		/// <param name="myWriter">The file object to print the header to</param>
		private static void PrintHeader(StreamWriter myWriter)
		{
			// Columns are tab-separated and must stay in the same order as the values written for
			// each approval row.
			myWriter.Write("Classification");
			myWriter.Write("\t");
			myWriter.Write("MSRC Bulletin");
			myWriter.Write("\t");
			myWriter.Write("KB Article");
			myWriter.Write("\t");
			myWriter.Write("Title");
			myWriter.Write("\t");
			myWriter.Write("Product");
			myWriter.Write("\t");
			myWriter.Write("Computer Target Group");
			myWriter.Write("\t");
			myWriter.Write("Is Approved");
			myWriter.Write("\t");
			myWriter.Write("Approval Action");
			myWriter.Write("\t");
			myWriter.Write("Approval State");
			myWriter.Write("\t");
			myWriter.Write("Publication State");
			myWriter.Write("\t");
			myWriter.Write("Approval Date");
			myWriter.Write("\t");
			myWriter.Write("Approval Administrator");
			myWriter.Write("\t");
			myWriter.Write("Approval Deadline");
			myWriter.Write("\t");
			myWriter.Write("IsLatestRevision");
			myWriter.Write("\t");
			myWriter.Write("IsSuperseded");
			myWriter.Write("\t");
			myWriter.Write("Approval GUID");
			myWriter.Write("\t");
			myWriter.Write("Update GUID");
			myWriter.WriteLine();
		}

		/// <summary>
		/// Prints the error messge in case the tool was run improperly
		/// </summary>
		private static void PrintSyntax()
		{
			System.Console.WriteLine("Syntax: ");
			System.Console.WriteLine("WSUS_ApprovalStatus <outputfile>");
		}

	}
}
