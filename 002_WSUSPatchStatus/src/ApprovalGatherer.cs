using System;
using System.IO;
using System.Collections.Specialized;
using Microsoft.UpdateServices.Administration;

namespace WSUS_PatchStatus
{
	/// <summary>
	/// Gathers the approvals of the updates on the WSUS server into the report.
	/// </summary>
	partial class ApprovalExporter
	{
		/// <summary>
		/// Writes the header, then one row per approval of each update on the server
		/// </summary>
		/// <param name="wus">The WSUS server to read the updates from</param>
		/// <param name="myWriter">The file object to print the report to</param>
		private static void GatherApprovalInfo(IUpdateServer wus, StreamWriter myWriter)
		{
			PrintHeader(myWriter);
			foreach (IUpdate update in wus.GetUpdates())
			{
				foreach (IUpdateApproval approval in update.GetUpdateApprovals())
				{
					CUpdateApproval myApproval = new CUpdateApproval();
					myApproval.Classification = update.GetUpdateClassification().Title;
					myApproval.UpdateSecurityBulletin = JoinStrings(update.SecurityBulletins);
					myApproval.UpdateKBArticle = JoinStrings(update.KnowledgebaseArticles);
					myApproval.UpdateIsSuperSeded = update.IsSuperseded;
					myApproval.UpdateProductTitle = JoinStrings(update.ProductTitles);
					myApproval.UpdateArrivalDate = update.ArrivalDate;
					myApproval.UpdateTitle = update.Title;
					myApproval.UpdateId = update.Id.UpdateId;
					myApproval.UpdateIsLatestRevision = update.IsLatestRevision;
					myApproval.IsApproved = update.IsApproved;
					myApproval.PublicationState = update.PublicationState;

					myApproval.ApprovalAction = approval.Action.ToString();
					myApproval.ComputerTargetGroup = approval.GetComputerTargetGroup().Name;
					myApproval.ApprovalAdministratorName = approval.AdministratorName;
					myApproval.ApprovalCreationDate = approval.CreationDate;
					myApproval.ApprovalDeadline = approval.Deadline;
					myApproval.ApprovalState = approval.State;
					myApproval.ApprovalId = approval.Id;

					PrintApproval(myApproval, myWriter);
				}
			}
		}

		/// <summary>
		/// Joins the values of a list into one field, separated by "; "
		/// </summary>
		private static string JoinStrings(StringCollection values)
		{
			string[] myValues = new string[values.Count];
			values.CopyTo(myValues, 0);
			return String.Join("; ", myValues);
		}

		/// <summary>
		/// Prints one approval as a line of the report, in the column order of PrintHeader
		/// </summary>
		/// <param name="myApproval">The approval to print</param>
		/// <param name="myWriter">The file object to print the approval to</param>
		private static void PrintApproval(CUpdateApproval myApproval, StreamWriter myWriter)
		{
			myWriter.Write(myApproval.Classification);
			myWriter.Write("\t");
			myWriter.Write(myApproval.UpdateSecurityBulletin);
			myWriter.Write("\t");
			myWriter.Write(myApproval.UpdateKBArticle);
			myWriter.Write("\t");
			myWriter.Write(myApproval.UpdateTitle);
			myWriter.Write("\t");
			myWriter.Write(myApproval.UpdateProductTitle);
			myWriter.Write("\t");
			myWriter.Write(myApproval.ComputerTargetGroup);
			myWriter.Write("\t");
			myWriter.Write(myApproval.IsApproved);
			myWriter.Write("\t");
			myWriter.Write(myApproval.ApprovalAction);
			myWriter.Write("\t");
			myWriter.Write(myApproval.ApprovalState);
			myWriter.Write("\t");
			myWriter.Write(myApproval.PublicationState);
			myWriter.Write("\t");
			myWriter.Write(myApproval.ApprovalCreationDate);
			myWriter.Write("\t");
			myWriter.Write(myApproval.ApprovalAdministratorName);
			myWriter.Write("\t");
			myWriter.Write(myApproval.ApprovalDeadline);
			myWriter.Write("\t");
			myWriter.Write(myApproval.UpdateIsLatestRevision);
			myWriter.Write("\t");
			myWriter.Write(myApproval.UpdateIsSuperSeded);
			myWriter.Write("\t");
			myWriter.Write(myApproval.ApprovalId);
			myWriter.Write("\t");
			myWriter.Write(myApproval.UpdateId);
			myWriter.WriteLine();
		}
	}
}
