/*
 * Connects to the local update server through AdminProxy and writes one XML report of its state to
 * a file named on the command line. Main checks the arguments, stores the admin page URL on an
 * ExportComputerStatus instance and calls ExportData. ExportData opens the file and writes the
 * server details, then loops over update classifications, per-update summaries for the
 * all-computers group, computer groups and per-computer summaries, handing each item to a small
 * writer method. Those methods share the open XmlTextWriter, and ExportUpdateData also reads the
 * updateServer field that only ExportData assigns, so ExportData must run first. Element names all
 * come from the Constants class.
 */
using System;
using System.IO;
using System.Net;
using System.Xml;
using System.Reflection;
using System.Security.Principal;

using Microsoft.UpdateServices.Administration;

namespace Microsoft.WusTools 
{
	//******************************************************************************
	// class Constants
	//******************************************************************************
	public class Constants 
	{
		/// <summary>
		/// Names of the report's XML elements; the indented names are children of a container
		/// element, though several, such as UpdateIdNode and InstalledCountNode, are reused under
		/// more than one container.
		/// </summary>
		public const string RollupDataNode = "RollupData";
		public const string ServerDataNode = "ServerData";
			public const string ServerIdNode = "ServerId";
			public const string ServerNameNode = "ServerName";
			public const string ServerAddressNode = "ServerAddress";
			public const string ServerUrlNode = "ServerUrl";
			public const string ServerIsReplicaNode = "ServerIsReplica";
			public const string ReportGenerationTimeNode = "ReportGenerationTime";
		public const string TargetInfoNode = "TargetInfo";
			public const string TargetIdNode = "TargetId";
			public const string LastReportedStatusTimeNode = "LastReportedStatusTime";
			public const string LastSyncTimeNode = "LastSyncTime";
			public const string FullDomainNameNode = "FullDomainName";
			public const string IPAddressNode = "IPAddress";
			public const string UpdateIdNode = "UpdateId";
			public const string ActivityEventNode = "ActivityEvent";
			public const string UpdateStatusNode = "UpdateStatus";
			public const string UpdateInstallationStateNode = "UpdateInstallationState";
			public const string CreationDateNode = "CreationDate";
			public const string MessageNode = "Message";
			public const string ErrorCodeNode = "ErrorCode";
			public const string StatusNode = "Status";
			public const string IsErrorNode = "IsError";
			public const string DetectionResultNode = "DetectionResult";
			public const string TitleNode = "Title";
			public const string UpdateInfoNode = "UpdateInfo";
			public const string UpdateClassificationIdNode = "UpdateClassificationId";
			public const string UpdateClassificationTitleNode = "UpdateClassificationTitle";
			public const string UpdateClassificationNode = "UpdateClassification";
			public const string InstalledCountNode = "InstalledCount";
			public const string InstalledPendingRebootCountNode = "InstalledPendingRebootCount";
			public const string FailedCountNode = "FailedCount";
			public const string DownloadedCountNode = "DownloadedCount";
			public const string NotInstalledCountNode = "NotInstalledCount";
			public const string NotApplicableCountNode = "NotApplicableCount";
			public const string UnknownCountNode = "UnknownCount";
			public const string TargetGroupIdNode = "TargetGroupId";
			public const string TargetGroupInfoNode = "TargetGroupInfo";
			/// <summary>
			/// The group name is written as a plain Name element inside TargetGroupInfo.
			/// </summary>
			public const string TargetGroupNameNode = "Name";
	}
	
	//******************************************************************************
	// class ExportComputerStatus
	//******************************************************************************
	public class ExportComputerStatus 
	{
		/// <summary>
		/// Written as it stands into the ServerUrl element; if the property is never set it stays
		/// null and WriteElementString writes an empty ServerUrl element.
		/// </summary>
		private string serverUrl = null;
        /// <summary>
        /// Null until ExportData runs; ExportUpdateData has no server parameter and depends on this
        /// field being set.
        /// </summary>
        private IUpdateServer updateServer = null;

		//--------------------------------------------------------------------------
		//	Constructor
		//--------------------------------------------------------------------------
		public ExportComputerStatus()
		{
		}

		//--------------------------------------------------------------------------
		//	Member:		ServerUrl
		//	Purpose:	Set/Get The URL of the admin page written to the report
		//--------------------------------------------------------------------------
		public string ServerUrl
		{
			set { serverUrl = value; }
			get { return serverUrl; }
		}
		
		//--------------------------------------------------------------------------
		//	Member:		ExportData
		//	Purpose:	Writes the server status data to the output xml file.
		//--------------------------------------------------------------------------
		public void ExportData(string outputPath, TextWriter statusWriter)
		{
			// Create file stream from output path
			FileStream output = new FileStream(outputPath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read, 10485760, false);
			// Declared outside the try so the finally block can reach it; closing the
			// XmlTextWriter also closes the FileStream it wraps.
			XmlTextWriter dataWriter = null;

			try
			{
				// Create the xml writer
				dataWriter = new XmlTextWriter(output, System.Text.Encoding.Unicode);

				// The same host name is resolved twice below, once for ServerName and once for
				// ServerAddress.
				string dnsName = Dns.GetHostName();
				// Kept in the field rather than a local so ExportUpdateData can fetch each update
				// by id.
				updateServer = AdminProxy.GetUpdateServer();

				// write the begin element
				dataWriter.WriteStartDocument();
				// Every section below is written as a direct child of RollupData. The order is
				// ServerData, UpdateClassification, UpdateInfo, TargetGroupInfo, then TargetInfo.
				dataWriter.WriteStartElement(Constants.RollupDataNode);

                // Read once and written as True or False by bool.ToString; GetConfiguration is
                // called again separately for ServerId.
                bool IsReplica = updateServer.GetConfiguration().IsReplicaServer;

				// ServerData
				dataWriter.WriteStartElement(Constants.ServerDataNode);
                    dataWriter.WriteElementString(Constants.ServerIdNode, updateServer.GetConfiguration().ServerId.ToString());
					dataWriter.WriteElementString(Constants.ServerNameNode, Dns.GetHostByName(dnsName).HostName);
					// Only the first entry of the resolved address list is written, whatever its
					// address family; a host that resolves to no address throws
					// IndexOutOfRangeException here.
					dataWriter.WriteElementString(Constants.ServerAddressNode, Dns.GetHostByName(dnsName).AddressList[0].ToString());
					// DateTime.ToString uses the current culture's default pattern, so the text of
					// this time depends on the machine's regional settings.
					dataWriter.WriteElementString(Constants.ReportGenerationTimeNode, System.DateTime.UtcNow.ToString());
					dataWriter.WriteElementString(Constants.ServerUrlNode, ServerUrl);
                    dataWriter.WriteElementString(Constants.ServerIsReplicaNode, IsReplica.ToString());
				dataWriter.WriteEndElement();
				
				//Update Classification info
				UpdateClassificationCollection UpdateClassifications = updateServer.GetUpdateClassifications();
				// Each classification becomes its own UpdateClassification element, and UpdateInfo
				// entries written later refer back to these by id.
				foreach (IUpdateClassification UC in UpdateClassifications)
					ExportUpdateClassificationData(dataWriter, UC);
				
				// Update info
				IComputerTargetGroup TargetGroup = updateServer.GetComputerTargetGroup(ComputerTargetGroupId.AllComputers);
				// Counts are taken over the AllComputers group rather than any child group; the
				// same group object supplies the per-computer summaries further down.
				UpdateSummaryCollection updateSummaries = TargetGroup.GetSummaryPerUpdate();				
				foreach (IUpdateSummary updateSummary in updateSummaries)
					ExportUpdateData(dataWriter, updateSummary);

				// Target Group info
				foreach (IComputerTargetGroup childTargetGroup in updateServer.GetComputerTargetGroups())
					ExportTargetGroupSummary(dataWriter, childTargetGroup);

				//Target info
				UpdateSummaryCollection targetSummaries = TargetGroup.GetTotalSummaryPerComputerTarget();
				IComputerTarget target;
				foreach (IUpdateSummary targetSummary in targetSummaries)
				{
					// A per-computer summary carries only the target id, so the full target is
					// looked up by that id's string form to read its name, address, times and
					// group.
					target = updateServer.GetComputerTarget(targetSummary.ComputerTargetId.ToString());
					ExportTargetData(dataWriter, target, targetSummary, updateServer);
				}
				
				// Closes RollupData explicitly before ending the document so the root element is
				// finished in step with the nesting opened above.
				dataWriter.WriteEndElement(); // RollupData
				dataWriter.WriteEndDocument();
			}
			finally
			{
				// The null check covers a failure before or inside the XmlTextWriter constructor,
				// when there is no writer to close.
				if (dataWriter != null)
					dataWriter.Close();
			}
		}
		
		//--------------------------------------------------------------------------
		//	Member:		ExportTargetGroupSummary
		//	Purpose:	Writes the id and name of a computer target group.
		//--------------------------------------------------------------------------
        public void ExportTargetGroupSummary(XmlTextWriter dataWriter, IComputerTargetGroup targetGroup) 
		{
			// The Id written here is the same value ExportTargetData writes as TargetGroupId,
			// which links each computer to one of these entries.
			dataWriter.WriteStartElement(Constants.TargetGroupInfoNode);
			dataWriter.WriteElementString(Constants.TargetGroupIdNode, targetGroup.Id.ToString());
			dataWriter.WriteElementString(Constants.TargetGroupNameNode, targetGroup.Name);
			dataWriter.WriteEndElement();
		}
		
		//--------------------------------------------------------------------------
		//	Member:		ExportUpdateClassificationData
		//	Purpose:	Writes the data for an update classification.
		//--------------------------------------------------------------------------
        public void ExportUpdateClassificationData(XmlTextWriter dataWriter, IUpdateClassification updateClassification)
		{
			// The Id written here is what each UpdateInfo's UpdateClassificationId points to.
			dataWriter.WriteStartElement(Constants.UpdateClassificationNode);
			dataWriter.WriteElementString(Constants.UpdateClassificationIdNode, updateClassification.Id.ToString());
			dataWriter.WriteElementString(Constants.UpdateClassificationTitleNode, updateClassification.Title);
			dataWriter.WriteEndElement();

		}
		
		//--------------------------------------------------------------------------
		//	Member:		ExportUpdateData
		//	Purpose:	Writes the data and status counts for an update.
		//--------------------------------------------------------------------------
        public void ExportUpdateData(XmlTextWriter dataWriter, IUpdateSummary updateSummary)
		{
            // The summary only holds an update id, so the update is fetched as revision 0 of that
            // id to get its title and classification; the UpdateId written comes from the fetched
            // update, not from the summary.
            IUpdate update = updateServer.GetUpdate(new UpdateRevisionId(updateSummary.UpdateId, 0));
			dataWriter.WriteStartElement(Constants.UpdateInfoNode);
			dataWriter.WriteElementString(Constants.UpdateIdNode, update.Id.UpdateId.ToString());
			dataWriter.WriteElementString(Constants.TitleNode, update.Title);
			// Lets a reader join this update to the UpdateClassification entry written earlier
			// with the same id.
			dataWriter.WriteElementString(Constants.UpdateClassificationIdNode, update.GetUpdateClassification().Id.ToString());
			
			// The seven counts come straight from the summary and appear in the same order
			// ExportTargetData uses for a single computer.
			dataWriter.WriteElementString(Constants.InstalledCountNode, updateSummary.InstalledCount.ToString());
			dataWriter.WriteElementString(Constants.InstalledPendingRebootCountNode, updateSummary.InstalledPendingRebootCount.ToString());
			dataWriter.WriteElementString(Constants.FailedCountNode, updateSummary.FailedCount.ToString());
			dataWriter.WriteElementString(Constants.DownloadedCountNode, updateSummary.DownloadedCount.ToString());
			dataWriter.WriteElementString(Constants.NotInstalledCountNode, updateSummary.NotInstalledCount.ToString());
			dataWriter.WriteElementString(Constants.NotApplicableCountNode, updateSummary.NotApplicableCount.ToString());
			dataWriter.WriteElementString(Constants.UnknownCountNode, updateSummary.UnknownCount.ToString());			
			
			dataWriter.WriteEndElement();
		}
		
		//--------------------------------------------------------------------------
		//	Member:		ExportTargetData
		//	Purpose:	Writes the data and status counts for a computer.
		//--------------------------------------------------------------------------
        private void ExportTargetData(XmlTextWriter dataWriter, IComputerTarget target, IUpdateSummary targetSummary, IUpdateServer updateServer)
		{			
			// Unlike ExportUpdateData, this method takes the server as a parameter; ExportData
			// passes the same instance it stored in the field.
			dataWriter.WriteStartElement(Constants.TargetInfoNode);			
			dataWriter.WriteElementString(Constants.TargetIdNode, target.Id.ToString());
			dataWriter.WriteElementString(Constants.FullDomainNameNode, target.FullDomainName);
			// Both times are formatted with the current culture's default pattern, like
			// ReportGenerationTime.
			dataWriter.WriteElementString(Constants.LastSyncTimeNode, target.LastSyncTime.ToString());
			dataWriter.WriteElementString(Constants.LastReportedStatusTimeNode, target.LastReportedStatusTime.ToString());
			dataWriter.WriteElementString(Constants.IPAddressNode, target.IPAddress.ToString());
			// One group id is recorded per computer, the one returned by GetComputerTargetGroup.
			dataWriter.WriteElementString(Constants.TargetGroupIdNode, target.GetComputerTargetGroup().Id.ToString());
			
			//Get failed event data.
			UpdateEventCollection events = updateServer.GetUpdateEventHistory(DateTime.MinValue, DateTime.MaxValue, target);
            // The whole event history from MinValue to MaxValue is fetched and scanned in the
            // order the collection returns it, looking for the first event whose status is Failed
            // or FailedOrRequiresAdministratorAction. A computer with no such event gets no
            // DetectionResult element at all, so readers must treat that element as optional.
            foreach (IUpdateEvent updateEvent in events)
			{
				if (updateEvent.Status == InstallationStatus.Failed || updateEvent.Status == InstallationStatus.FailedOrRequiresAdministratorAction) 
				{
					dataWriter.WriteElementString(Constants.DetectionResultNode, updateEvent.ErrorCode.ToString());
					// The break keeps at most one DetectionResult per computer: with events
					// Installed, Failed with error X, then Failed with error Y, only X is written.
					break;
				}
			}			

			// The same seven counts as in UpdateInfo, here totalled across all updates for this
			// one computer, and always written after the optional DetectionResult.
			dataWriter.WriteElementString(Constants.InstalledCountNode, targetSummary.InstalledCount.ToString());
			dataWriter.WriteElementString(Constants.InstalledPendingRebootCountNode, targetSummary.InstalledPendingRebootCount.ToString());
			dataWriter.WriteElementString(Constants.FailedCountNode, targetSummary.FailedCount.ToString());
			dataWriter.WriteElementString(Constants.DownloadedCountNode, targetSummary.DownloadedCount.ToString());
			dataWriter.WriteElementString(Constants.NotInstalledCountNode, targetSummary.NotInstalledCount.ToString());
			dataWriter.WriteElementString(Constants.NotApplicableCountNode, targetSummary.NotApplicableCount.ToString());
			dataWriter.WriteElementString(Constants.UnknownCountNode, targetSummary.UnknownCount.ToString());			
			
			dataWriter.WriteEndElement();
		}

		//--------------------------------------------------------------------------
		//	Member:		ExportUpdateStatus
		//	Purpose:	Writes the installation state of each update for a computer.
		//--------------------------------------------------------------------------
        private void ExportUpdateStatus(XmlTextWriter dataWriter, IComputerTarget target)
		{			
			// Writes one UpdateStatus element per installation record into whatever element is
			// currently open on the writer, pairing the installation state name with the update
			// id.
			UpdateInstallationInfoCollection updateInstallations = target.GetUpdateInstallationInfoPerUpdate();	
            IUpdate update;
			foreach (IUpdateInstallationInfo updInstallInfo in updateInstallations)
			{
				dataWriter.WriteStartElement(Constants.UpdateStatusNode);				
				
                // The update is fetched once per record only to read its id.
                update = updInstallInfo.GetUpdate();
	            dataWriter.WriteElementString(Constants.UpdateInstallationStateNode, updInstallInfo.UpdateInstallationState.ToString());
	            dataWriter.WriteElementString(Constants.UpdateIdNode, update.Id.UpdateId.ToString());

				dataWriter.WriteEndElement();
			}
		}
		
		//--------------------------------------------------------------------------
		//	Member:		ExportEvent
		//	Purpose:	Writes the data for an update event.
		//--------------------------------------------------------------------------
        private void ExportEvent(XmlTextWriter dataWriter, IUpdateEvent updateEvent)
		{
			// Writes one ActivityEvent holding the event's date, message and error code plus the
			// ids of the update and computer it concerns; the date uses the current culture's
			// default pattern.
			dataWriter.WriteStartElement(Constants.ActivityEventNode);
			dataWriter.WriteElementString(Constants.CreationDateNode, updateEvent.CreationDate.ToString());
			dataWriter.WriteElementString(Constants.MessageNode, updateEvent.Message);
			dataWriter.WriteElementString(Constants.ErrorCodeNode, updateEvent.ErrorCode.ToString());
			dataWriter.WriteElementString(Constants.UpdateIdNode, updateEvent.GetUpdate().Id.UpdateId.ToString());
			dataWriter.WriteElementString(Constants.TargetIdNode, updateEvent.GetComputer().Id.ToString());
			dataWriter.WriteEndElement();
		}
	}

	//******************************************************************************
	// class WusRollupTool
	//******************************************************************************
	public class WusRollupTool
	{

        public static void Usage()
        {
            // Uses the file name of the running assembly's first module, so the usage text shows
            // the module's file name rather than a fixed program name.
            string modName = System.IO.Path.GetFileName(Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName);
            
            Console.WriteLine("Usage: {0} <Output-Xml-With-Path> <WsusAdminPageUrl>", modName);
            Console.WriteLine("This tool exports the server status to the specified output xml file.");
            Console.WriteLine("Command-line Parameters:");
            Console.WriteLine("\tOutput-Xml-With-Path -- output status xml file with path.");
            Console.WriteLine("\tWsusAdminPageUrl -- URL to the WSUS admin UI. Eg: http://WsusServer1/WsusAdmin.");
            Console.WriteLine("\t/? -- Optional -- Help.");
        }

        //--------------------------------------------------------------------------
		//	Member:		Main(string[])
		//	Purpose:	Main Method
		//--------------------------------------------------------------------------
        public static void Main(string[] args) 
		{			
			// Argument checks run in order: no arguments, then any argument containing /?, then
			// fewer than two arguments. Each case prints usage and exits with code 0, the same
			// code a successful export returns.
			try
			{
				//If no parameters were passed in
				if (args.Length == 0) 
				{
					Usage();
					// Terminate the application
					Environment.Exit(0);
				} 
				
				//Check for Help
				foreach (string arg in args)
				{
					if( arg.IndexOf("/?") != -1 )
					{ 
						Usage();
						// Terminate the application
						Environment.Exit(0);
					}
				} 

				// need two parameters.
				if (args.Length < 2) 
				{
					Usage();
					// Terminate the application
					Environment.Exit(0);
				}
				
				// Let's get the export path... this is required for all operations
				string exportFile = args[0];
                
                // Arguments after the second take no part in the export; they only count toward
                // the /? check above.
                string adminPageUrl = args[1];

				ExportComputerStatus exporter = new ExportComputerStatus();
				// The URL is stored without any check and copied into the report as given.
				exporter.ServerUrl = adminPageUrl;
				
				// Nothing is printed on success; an existing file at the path is replaced because
				// ExportData opens it with FileMode.Create.
				exporter.ExportData(exportFile, Console.Out);
			} 
			catch (Exception ex)
			{
				// Any exception from the server connection or from writing is printed with its
				// stack trace, and Main then returns normally with exit code 0.
				Console.WriteLine("WusRollupExport failed with the below exception!");
				Console.WriteLine(ex.ToString());
			}

		} // end of Main(string[])

	} // end of public class WusRollupTool

} // end of namespace Microsoft.WusTools
