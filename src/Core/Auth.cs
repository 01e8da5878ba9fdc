/*
 * Keeps the signed-in user's session in static fields and decides which navigation tabs are open.
 * ClinicProfile holds clinic settings and feature flags fetched from the server. SetSession fills
 * the session, resets the profile to built-in defaults and starts the server load without awaiting
 * it. Flags read right after sign-in therefore hold the defaults until that load finishes. Logout
 * clears the session fields and the ApiClient tokens, and all of this state is process-wide and
 * shared by every caller.
 */
using System;
using System.Collections.Generic;

namespace GalveLix
{
    /// <summary>
    /// შესული მომხმარებლის სესია: როლი, კლინიკა და ხელმისაწვდომი მოდულები.
    /// </summary>
    public static class Auth
    {
        /// <summary>
        /// SetSession sets it and Logout clears it, and IsLoggedIn exposes it.
        /// </summary>
        public static bool LoggedIn;
        /// <summary>
        /// SetSession leaves Uid, Super and AdminSession alone, and Logout puts them back to 0 and
        /// false.
        /// </summary>
        public static long Uid;
        public static bool Super;
        public static bool AdminSession;
        public static string FullName = "";
        public static string Role = "";               // "admin" | "doctor" | "cashier"
        /// <summary>
        /// SetSession and Logout keep this at 1 or above. Reset and LoadAsync both read it.
        /// </summary>
        public static long ClinicId = 1;
        public static string ClinicName = "";
        public static string ClinicSlug = "";
        /// <summary>
        /// When this is non-null it replaces the role check in CanNav entirely, even for admin, and
        /// an empty set closes every tab. Lookups use the default case-sensitive string comparison.
        /// </summary>
        public static HashSet<string>? Modules;       // null = როლის მიხედვით
        public static bool IsLoggedIn => LoggedIn;

        /// <summary>
        /// Copies the keys into a new set, so duplicates collapse and later changes to the caller's
        /// collection have no effect. Passing null switches CanNav back to role-based access.
        /// </summary>
        public static void SetModules(IEnumerable<string>? mods)
        { Modules = mods == null ? null : new HashSet<string>(mods); }

        /// <summary>
        /// სესიის დაყენება შესვლისას და კლინიკის პროფილის ჩატვირთვა.
        /// </summary>
        public static void SetSession(string fullName, string role, string clinic, string slug, long clinicId)
        {
            // A blank or whitespace name is replaced with a generic user label, so the display
            // always has a name to show.
            FullName = string.IsNullOrWhiteSpace(fullName) ? "მომხმარებელი" : fullName;
            Role = role;
            ClinicName = clinic;
            ClinicSlug = slug;
            // ClinicId must be set before ClinicProfile.Reset runs, because Reset picks the
            // default legal name from it. Zero or a negative id becomes 1.
            ClinicId = clinicId <= 0 ? 1 : clinicId;
            LoggedIn = true;
            ClinicProfile.Reset();
            // This call is not awaited, so the load runs in the background. LoadAsync drops its
            // own result if ClinicId has changed by the time the server answers.
            ClinicProfile.LoadAsync();
        }

        public static void Logout()
        {
            ClinicProfile.Reset();
            FullName = ""; Role = ""; ClinicId = 1; ClinicName = ""; ClinicSlug = "";
            LoggedIn = false; Modules = null; Uid = 0; Super = false; AdminSession = false;
            // With ApiClient.Token empty, later Db queries go out without an Authorization header.
            ApiClient.Token = ""; ApiClient.SuperToken = ""; ApiClient.SuperName = "";
            ApiClient.ClearSession();
        }

        /// <summary>ტაბის ხელმისაწვდომობა — modules, თუ მოცემულია, სხვაგვარად როლი.</summary>
        public static bool CanNav(string navKey) => Modules != null ? Modules.Contains(navKey) : Can(navKey);

        /// <summary>
        /// This is the role-only rule that CanNav uses when no module set is given. Admin opens any
        /// key. Doctor gets patients, rx, docs and reports. Cashier gets reception, salaro,
        /// patients and reports, so a cashier asking for rx gets false. Any other role, including
        /// the empty role after Logout, gets every key except settings and stats.
        /// </summary>
        public static bool Can(string navKey)
        {
            // This check comes first because otherwise admin would fall into the default arm below
            // and lose settings and stats.
            if (Role == "admin") return true;
            return Role switch
            {
                "doctor" => navKey is "patients" or "rx" or "docs" or "reports",
                "cashier" => navKey is "reception" or "salaro" or "patients" or "reports",
                _ => navKey is not ("settings" or "stats"),
            };
        }
    }

    /// <summary>
    /// კლინიკის პროფილი და ფუნქციების დროშები სერვერიდან.
    /// </summary>
    public static class ClinicProfile
    {
        /// <summary>
        /// Each field has a built-in default that Reset restores. LoadAsync then overwrites the
        /// fields the server sends with valid values.
        /// </summary>
        public static string Title = "";
        public static string LegalName = "";
        public static string ConsentEntity = "შპს მაგალითი-ს (ს/კ 000000000)";
        public static string RcpPrefix = "PSY";
        public static bool QrPay = true;
        public static int FreeFollowupDays = 10;
        public static string MentalLabel = "ფსიქიკური მდგომარეობა";
        public static string Address = "";
        public static string Phone = "";
        public static bool SignatureRequired = true;
        public static bool IdDocWarn = true;
        public static bool RcpUnsignedNote = true;
        /// <summary>
        /// LoadAsync keeps this between 1 and 10 by ignoring server values outside that range.
        /// </summary>
        public static double ForeignMultiplier = 1.5;
        public static bool Queue = true;
        public static bool VisitTypes = true;
        public static bool ProcedurePicker = false;
        public static bool CanDeleteServices = false;
        public static bool CoDoctorForce = false;
        public static bool Passes = false;
        public static bool Shop = false;
        public static bool DepositTopup = false;
        public static bool KasaStaffSheet = false;
        public static bool PayersV2 = false;
        public static bool BalanceV2 = false;
        /// <summary>
        /// The three balance settings default to 0. LoadAsync sets them back to 0 whenever a key is
        /// missing or is not a whole number.
        /// </summary>
        public static int BalanceOwnDays = 0;
        public static int BalanceRefundDays = 0;
        public static int BalanceFunderMax = 0;
        public static int PassGraceDays = 3;
        public static int PassExtendDays = 7;
        public static int PassReturnDays = 1;
        public static bool CanAdjustPasses = false;
        public static bool CanAdjustBalance = false;
        public static bool CanEditPayers = false;
        public static bool Referrals = false;

        /// <summary>
        /// Formats with at most two decimals and a dot, whatever the system culture. For example,
        /// 1.5 gives ×1.5, 2 gives ×2 and 1.256 gives ×1.26.
        /// </summary>
        public static string ForeignLabel =>
            "×" + ForeignMultiplier.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Falls back from the server title to the session's clinic name and then to a fixed name,
        /// so the result is never empty.
        /// </summary>
        public static string TitleOr =>
            Title != "" ? Title : (Auth.ClinicName != "" ? Auth.ClinicName : "valmeRex");

        public static void Reset()
        {
            Title = "";
            // Only clinic 1 gets a non-empty default legal name. Any other clinic starts empty
            // until the server supplies one.
            LegalName = Auth.ClinicId == 1 ? "შ.პ.ს მაგალითი" : "";
            ConsentEntity = "შპს მაგალითი-ს (ს/კ 000000000)";
            RcpPrefix = "PSY";
            QrPay = true;
            FreeFollowupDays = 10;
            MentalLabel = "ფსიქიკური მდგომარეობა";
            Address = "";
            Phone = "";
            SignatureRequired = true;
            IdDocWarn = true;
            RcpUnsignedNote = true;
            ForeignMultiplier = 1.5;
            Queue = true;
            VisitTypes = true;
            ProcedurePicker = false;
            CanDeleteServices = false;
            CoDoctorForce = false;
            Passes = false;
            Shop = false;
            DepositTopup = false;
            KasaStaffSheet = false;
            PayersV2 = false;
            BalanceV2 = false;
            BalanceOwnDays = 0;
            BalanceRefundDays = 0;
            BalanceFunderMax = 0;
            PassGraceDays = 3;
            PassExtendDays = 7;
            PassReturnDays = 1;
            CanAdjustPasses = false;
            CanAdjustBalance = false;
            CanEditPayers = false;
            Referrals = false;
        }

        /// <summary>
        /// Fetches the profile and applies it field by field. A key that is missing or has the
        /// wrong JSON type leaves the built-in or current value in place. Every exception is
        /// swallowed, so a failed load simply keeps what Reset set.
        /// </summary>
        public static async System.Threading.Tasks.Task LoadAsync()
        {
            try
            {
                // The id is captured before the await so the reply can be dropped if a session for
                // another clinic was set while the request was in flight.
                long clinic = Auth.ClinicId;
                var ss = await ApiClient.ClinicProfileGet();
                // A null reply or a root that is not a JSON object is ignored in the same way as a
                // clinic change.
                if (ss == null || ss.Value.ValueKind != System.Text.Json.JsonValueKind.Object || clinic != Auth.ClinicId) return;   // another clinic's session came meanwhile
                var e = ss.Value;
                // String fields keep their current value when the key is absent, null or not a
                // string.
                Title = Str("title", Title);
                LegalName = Str("legalName", LegalName);
                ConsentEntity = Str("consentEntity", ConsentEntity);
                RcpPrefix = Str("rcpPrefix", RcpPrefix);
                MentalLabel = Str("mentalLabel", MentalLabel);
                Address = Str("address", Address);
                Phone = Str("phone", Phone);
                if (e.TryGetProperty("qrPay", out var qp) && (qp.ValueKind == System.Text.Json.JsonValueKind.True || qp.ValueKind == System.Text.Json.JsonValueKind.False)) QrPay = qp.GetBoolean();
                // The value must be a JSON number that fits an int. A value of 10.5 or a quoted
                // "10" leaves the current value.
                if (e.TryGetProperty("freeFollowupDays", out var ff) && ff.ValueKind == System.Text.Json.JsonValueKind.Number && ff.TryGetInt32(out var ffd)) FreeFollowupDays = ffd;
                SignatureRequired = Bool("signatureRequired", SignatureRequired);
                IdDocWarn = Bool("idDocWarn", IdDocWarn);
                RcpUnsignedNote = Bool("rcpUnsignedNote", RcpUnsignedNote);
                Queue = Bool("queue", Queue);
                VisitTypes = Bool("visitTypes", VisitTypes);
                ProcedurePicker = Bool("procedurePicker", ProcedurePicker);
                // Unlike the fields above, these fall back to a fixed default rather than the
                // current value. A missing key therefore turns the flag off even if an earlier
                // load turned it on.
                CanDeleteServices = Bool("canDeleteServices", false);
                CoDoctorForce = Bool("coDoctorForce", false);
                Passes = Bool("passes", Passes);
                Shop = Bool("shop", Shop);
                DepositTopup = Bool("depositTopup", DepositTopup);
                KasaStaffSheet = Bool("kasaStaffSheet", false);
                PayersV2 = Bool("payersV2", false);
                BalanceV2 = Bool("balanceV2", false);
                CanAdjustPasses = Bool("canAdjustPasses", false);
                CanAdjustBalance = Bool("canAdjustBalance", false);
                CanEditPayers = Bool("canEditPayers", false);
                Referrals = Bool("referrals", false);
                BalanceOwnDays = Int("balanceOwnDays", 0);
                BalanceRefundDays = Int("balanceRefundDays", 0);
                BalanceFunderMax = Int("balanceFunderMax", 0);
                // The pass settings fall back to the same numbers Reset uses: 3, 7 and 1.
                PassGraceDays = Int("passGraceDays", 3);
                PassExtendDays = Int("passExtendDays", 7);
                PassReturnDays = Int("passReturnDays", 1);
                // Only a number from 1 to 10 inclusive is taken. A value of 2.5 is applied, while
                // 0.8 or 12 leave the current multiplier.
                if (e.TryGetProperty("foreignMultiplier", out var fm) && fm.ValueKind == System.Text.Json.JsonValueKind.Number && fm.TryGetDouble(out var fmd) && fmd >= 1 && fmd <= 10) ForeignMultiplier = fmd;

                // These local helpers read from e, which is assigned above, so they can be called
                // before their declarations appear.
                string Str(string k, string d)
                { return e.TryGetProperty(k, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String ? (v.GetString() ?? d) : d; }
                bool Bool(string k, bool d)
                { return e.TryGetProperty(k, out var v) && (v.ValueKind == System.Text.Json.JsonValueKind.True || v.ValueKind == System.Text.Json.JsonValueKind.False) ? v.GetBoolean() : d; }
                // Accepts only numbers that fit an int without a fraction. For example, 5 is
                // taken, but 5.5 or the string "5" return the default.
                int Int(string k, int d)
                { return e.TryGetProperty(k, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.Number && v.TryGetInt32(out var i) ? i : d; }
            }
            catch { }
        }
    }
}
