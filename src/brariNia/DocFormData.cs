using System.Collections.Generic;

namespace brariNia;

/// <summary>
/// All the document data the printable visit form needs, with every field an explicit
/// sentinel/fallback so the form never renders a blank or broken slot. The caller fills
/// this from the selected visit (+ the patient record).
/// </summary>
public class DocFormData
{
    // ── Header ──
    public string Kind = "visit";            // visit | final | hospital | prescription — picks the document title/number
    public string FormTitle = "";             // forms only: registry Georgian title, e.g. "გიპსის მოხსნის დოკუმენტაცია"
    public string EhrStatus = "";              // forms only: "approved" | "signed" | "draft"
    public long PatientUid;                   // forms only: patient uid (0 = skip)
    public string ClinicName = "";
    public string DoctorName = "";
    public string PatientName = "";
    /// <summary>
    /// Unlike the other text fields this defaults to a dash, not empty, so a missing personal
    /// number still prints a visible mark.
    /// </summary>
    public string Pid = "—";
    public string Dob = "";
    public string Gender = "";
    public string Phone = "";
    public string CaseType = "";
    public string Date = "";
    public string Allergies = "";

    // ── Extended patient context ──
    public string BloodGroup = "";        // "0(+)" etc. — empty ⇒ row hidden
    public string ClinicAddress = "";     // clinic current address
    public string ClinicPhone = "";       // office phone
    public string SentTo = "";            // "მიმართვა" — who/where the patient was referred from
    public string PatientAddress = "";    // patient's residence address
    public string WorkPlace = "";         // patient's place of work / study
    public string ReferralDate = "";      // referral date
    public string PastDiseases = "";      // "გადატანილი დაავადებები" — past diseases / surgeries history
    public string IssueDateTime = "";     // document issue date-time
    public string HeadDoctorName = "";    // ორგანიზაციის ხელმძღვანელი
    public string DoctorSpecialty = "";   // doctor's specialty

    // ── Brand asset + verification ──
    public byte[] LogoPng;                 // custom brand logo bitmap (null ⇒ render clinic wordmark)
    /// <summary>
    /// Defaults to false, so the watermark appears only when the caller sets it.
    /// </summary>
    public bool DemoWatermark;             // render a demo watermark
    public string JournalNo = "";          // patient journal number
    public string Email = "";              // contact email
    public string DocRef = "";             // document reference / Form №100 ticket number

    // ── Clinical content (real visit record, pulled from its prescription text) ──
    public string ConsultDate = "";
    public string Complaints = "";
    public string Anamnesis = "";
    public string Objective = "";
    public string Conclusion = "";
    public string Recommendation = "";
    public string Bp = "";
    public string Pulse = "";
    public string Temp = "";
    public string Weight = "";
    public string Height = "";
    public string Resp = "";              // respiratory rate

    // ── Case-file fields (hospital/final documents) ──
    public string Course = "";            // მიმდინარე დაავადება
    public string Complication = "";      // გართულება
    public string Comorbidity = "";       // თანმხლები მდგომარეობა
    public string Treatment = "";         // მკურნალობა
    public string Exams = "";             // ჩატარებული გამოკვლევები/კონსულტაციები
    public string Outcome = "";           // შენიშვნა
    public string DocStamp = "";          // ექიმი (soft stamp for hospital/final)
    public string CardNo = "";            // სამედიცინო ბარათის N
    public string Disability = "";        // შეზღუდვა
    public string Rh = "";                // Rh factor
    public string Transfusions = "";      // სისხლის გადასხმა
    public string Surgeries = "";         // ტრავმა/ოპერაცია
    public string Infections = "";        // ინფექციური დაავადებები
    public string Chronic = "";           // ქრონიკული დაავადებები
    public string PolicyNo = "";          // დაზღვევის N
    public string Insurer = "";           // დამზღვევი კომპანია
    /// <summary>
    /// Both part flags default to false, so neither part is included unless the caller sets it.
    /// </summary>
    public bool EtkMedPart;               // include the medical-card part
    public bool EtkDataPart;              // include the document-element data part
    /// <summary>
    /// The list references are readonly: callers add rows to these lists rather than assigning new
    /// ones. Entries are rendered in the order they were added.
    /// </summary>
    public readonly List<(string label, string text)> Fields = new();      // dynamic fields: label + rendered text
    public readonly List<(string code, string name, bool primary)> Dx = new(); // ICD-10, ordered primary-first

    // ── Prescription ──
    public readonly List<(string med, string dose, string freq, string dur)> Rx = new();

    // ── Signature / verification ──
    public bool Signed;
    /// <summary>
    /// Left null unless the caller supplies an image.
    /// </summary>
    public byte[] SignaturePng;   // the doctor's in-app handwritten stamp (seal)
    public byte[] DoctorSignaturePng; // doctor's registered signature stamp (for forms)
}
