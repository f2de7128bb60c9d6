/*
 * Holds one update approval as plain public fields, grouped into details of the update and details
 * of its approval for one computer target group. It has no logic, so callers fill and read the
 * fields directly.
 */
using System;

namespace WSUS_PatchStatus
{
	/// <summary>
	/// Class of members describing an approval
	/// </summary>
	public class CUpdateApproval
	{
		#region Properties referring to the update
		public string Classification;
		public string UpdateSecurityBulletin;
		public string UpdateKBArticle;
		public bool UpdateIsSuperSeded;
		public string UpdateProductTitle;
		#endregion
		#region Properties referring to the Approval
		public string ApprovalAction;
		public string ComputerTargetGroup;
		public bool IsApproved;
		public Microsoft.UpdateServices.Administration.PublicationState PublicationState;
		public string ApprovalAdministratorName;
		public System.DateTime ApprovalCreationDate;
		public System.DateTime ApprovalDeadline;
		public Microsoft.UpdateServices.Administration.UpdateApprovalState ApprovalState;
		public System.DateTime UpdateArrivalDate;
		public string UpdateTitle;
		/// <summary>
		/// Two separate identifiers: this one names the update, and ApprovalId names this approval
		/// of it.
		/// </summary>
		public Guid UpdateId;
		public Guid ApprovalId;
		public bool UpdateIsLatestRevision;
		#endregion
	}
}
