/*
 * Declares the result shapes that registry calls return: creation outcomes with details of another
 * record, patient identity cards, update and merge outcomes, and immutable records for relinks,
 * appointment moves and generic API replies.
 */
using System.Text.Json;

namespace GalveLix;

public static partial class ApiClient
{
    /// <summary>
    /// The Conflict fields name another record by uid, person, history and text. Error and the
    /// strings default to empty, not null.
    /// </summary>
    public class CreateResult { public bool Ok;public long PersonId,UserId,Id;public int Status;public string Error="";
        public long ConflictUid,ConflictPerson,ConflictHistory;
        public string Conflict="",ConflictName="",ConflictPid="",ConflictSrc="";
        public bool Blocked;
        public bool CoBusy;
        public bool CoForceable; }
    public sealed class PidCard { public long Uid,PersonId,History; public string Name="",Pid="",Dob="",Phone="",Src=""; }
    /// <summary>
    /// Owner and Current start as empty cards, never null, so both can be read without checks.
    /// </summary>
    public sealed class PidConflict { public PidCard Owner=new(),Current=new();
        public bool CanMerge,NameMatch,DobMatch,MergeNeedsAdmin,Approver;
        public long PendingRequestId; public string Error=""; }
    public sealed class PatientUpdate { public bool Ok;public int Status;public string Err="";
        public PidConflict? Pid; public bool PidDeferred; public long RequestId; }
    /// <summary>
    /// The array fields default to empty arrays, so an unfilled result never hands out null for
    /// Filled or Warnings.
    /// </summary>
    public sealed class MergeResult { public bool Ok,DryRun,NeedsAdmin,PidMismatch;public int Status; public string Err="";
        public long MergeId,ToUid;public long Moved; public string[] Filled=Array.Empty<string>();
        public bool NameApplied; public long FilesCopied; public string[] Warnings=Array.Empty<string>(); }
    public sealed record RelinkResult(bool Ok,int Status,string Err,bool DryRun,long Moved,string[] Warnings);
    public sealed record ApptMoveResult(bool Ok,int Status,string Err,bool Blocked,string Start,string OldStart,
        string PatientSms,string PatientSmsInfo,string DoctorSms,string DoctorSmsInfo,bool CoForceable=false);
    public sealed partial record ApiRes(bool Ok,int Status,string Err,JsonElement? J);
}
