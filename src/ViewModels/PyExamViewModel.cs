/*
 * Mirrors subscription, role and class state from three injected services into observable
 * properties, and derives visibility flags that choose which panel the page shows: locked, join
 * gate, student home or teacher home. Refresh first copies the services' current values, then
 * starts unawaited async refreshes for the subscription, admin status and Play billing, which
 * overwrite those properties when they finish. Code, join and create-class commands run through
 * RunSafe with a progress message and call Refresh on success, so every flag is recomputed.
 * Navigation commands resolve the target view model from the service provider, load it with a
 * class code, and push its page on the Shell navigation stack.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Extensions.DependencyInjection;
using PyStudio.Services.Interfaces;
using PyStudio.Models;
using PyStudio.Views;

namespace PyStudio.ViewModels
{
    public partial class PyExamViewModel : BaseViewModel
    {
        private readonly IPyExamService      _exam;
        private readonly IPyExamSubscriptionService _sub;
        private readonly IPyExamBillingService _billing;
        private readonly IServiceProvider    _services;

        /// <summary>
        /// Raises change notifications for all five access-based flags because HasAccess reads this
        /// value; a flag left out of this list would not update its binding when billing finishes.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowGate)), NotifyPropertyChangedFor(nameof(ShowStudentHome)),
         NotifyPropertyChangedFor(nameof(ShowTeacherHome)), NotifyPropertyChangedFor(nameof(ShowUnlocked)), NotifyPropertyChangedFor(nameof(ShowLocked))]
        private bool _hasPlaySubscription;                 // اشتراك نشط من Google Play

        /// <summary>
        /// Blocks Buy from starting a second purchase while one is in flight; it is reset in a
        /// finally block so a thrown purchase does not leave it set.
        /// </summary>
        [ObservableProperty] private bool _isPurchasing;
        public ObservableCollection<PyExamPlan> Plans { get; } = new();
        /// <summary>
        /// Set by RefreshBillingAsync only after Plans has been rebuilt, so it matches the
        /// collection's count.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(HasNoPlans))] private bool   _hasPlans;
        [ObservableProperty] private string _noPlansMessage = "";
        /// <summary>
        /// Receives only failure text from RedeemPromo; success text goes to SubscriptionStatus
        /// instead.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(HasPromoMessage))] private string _promoMessage = "";

        public bool HasNoPlans      => !HasPlans;
        public bool HasPromoMessage => !string.IsNullOrEmpty(PromoMessage);

        // bool بسيط = IsSubscribed || HasPlaySubscription
        public bool HasAccess => IsSubscribed || HasPlaySubscription;

        // أعلام اشتراك — مبسطة
        public bool ShowLocked   => !HasAccess;
        public bool ShowUnlocked =>  HasAccess;
        /// <summary>
        /// At most one of these three panel flags is true, and all are false without access.
        /// Example: subscribed, not a teacher, not joined gives ShowGate true; a teacher gets
        /// ShowTeacherHome whatever IsJoined holds.
        /// </summary>
        public bool ShowGate        => HasAccess && !IsTeacher && !IsJoined;
        public bool ShowStudentHome => HasAccess && !IsTeacher &&  IsJoined;
        public bool ShowTeacherHome => HasAccess &&  IsTeacher;
        /// <summary>
        /// Uses the same notification list as the Play flag, since either one can grant access.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowGate)), NotifyPropertyChangedFor(nameof(ShowStudentHome)),
         NotifyPropertyChangedFor(nameof(ShowTeacherHome)), NotifyPropertyChangedFor(nameof(ShowUnlocked)), NotifyPropertyChangedFor(nameof(ShowLocked))]
        private bool _isSubscribed;
        public bool ShowAdmin => IsAdmin;
        [ObservableProperty] private string _promoCodeInput = "";
        [ObservableProperty] private string _subscriptionStatus = "";
        [ObservableProperty] private string _lockReason = "";

        [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowAdmin))] private bool _isAdmin;

        // حالة
        [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowGate)), NotifyPropertyChangedFor(nameof(ShowStudentHome)),
         NotifyPropertyChangedFor(nameof(ShowTeacherHome))]
        private bool   _isTeacher;
        /// <summary>
        /// Does not notify ShowTeacherHome because that flag ignores the joined state.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowGate)), NotifyPropertyChangedFor(nameof(ShowStudentHome))]
        private bool   _isJoined;
        public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

        // كود تفعيل المعلم
        [ObservableProperty] private string _teacherCodeInput = "";

        // انضمام الطالب
        [ObservableProperty] private string _joinCodeInput = "";
        [ObservableProperty] private string _joinNameInput = "";

        // فصل جديد (المعلم)
        [ObservableProperty] private string _newClassNameInput = "";
        public ObservableCollection<PyExamMyClass> MyClasses { get; } = new();

        [ObservableProperty, NotifyPropertyChangedFor(nameof(HasError))] private string _errorMessage = "";
        [ObservableProperty] private string _joinedClassName = "";

        public ObservableCollection<PyExamChallenge> AssignedChallenges { get; } = new();

        /// <summary>
        /// Set in Refresh and again after the admin check; CopyDeviceUid copies whatever value is
        /// current.
        /// </summary>
        [ObservableProperty] private string _deviceUid = "";

        /// <summary>
        /// Calling Refresh here means the async loads start as soon as the view model is
        /// constructed.
        /// </summary>
        public PyExamViewModel(IPyExamService exam, IPyExamSubscriptionService sub, IPyExamBillingService billing, IServiceProvider services)
        {
            _exam     = exam;
            _sub      = sub;
            _billing  = billing;
            _services = services;
            Title     = "PyExam";
            Refresh();
        }

        public void Refresh()
        {
            // IsSubscribed is set before the status text is built because that text reads it;
            // HasPlaySubscription keeps its previous value until RefreshBillingAsync completes.
            IsSubscribed = _sub.IsSubscribed;
            UpdateSubscriptionStatusText();
            IsTeacher     = _exam.IsTeacher;
            IsJoined      = _exam.JoinedClassCode is not null;
            JoinedClassName = _exam.JoinedClassName ?? "";
            DeviceUid = _exam.DeviceUid;
            IsAdmin    = _exam.IsAdmin;
            // MyClasses is rebuilt only for teachers; for other roles its contents are left
            // unchanged.
            if (IsTeacher)
            {
                MyClasses.Clear();
                foreach (var c in _exam.GetMyClasses()) MyClasses.Add(c);
            }
            // These tasks are not awaited, so they run concurrently and may finish in any order,
            // each updating its own properties when done.
            if (IsJoined) _ = LoadAssignedChallengesAsync();
            _ = RefreshSubscriptionAsync();
            _ = RefreshAdminStatusAsync();
            _ = RefreshBillingAsync();
        }

        private async Task RefreshSubscriptionAsync()
        {
            // The service's refreshed answer replaces the value copied from its IsSubscribed
            // property, and the status text is rebuilt to match.
            IsSubscribed = await _sub.RefreshAsync();
            UpdateSubscriptionStatusText();
        }

        // ===== Google Play =====
        private async Task RefreshBillingAsync()
        {
            // The subscription check runs before the plan list is fetched, so the access flags can
            // update even while plans are still loading.
            HasPlaySubscription = await _billing.HasActiveSubscriptionAsync();
            UpdateSubscriptionStatusText();
            var plans = await _billing.GetPlansAsync();
            Plans.Clear();
            foreach (var p in plans) Plans.Add(p);
            HasPlans      = Plans.Count > 0;
            // Empty when plans exist; otherwise the message depends on IsAvailable, pointing to
            // installing from Google Play when billing is unavailable, or to trying later when
            // there are simply no plans.
            NoPlansMessage = HasPlans ? ""
                : !_billing.IsAvailable ? "الاشتراك متاح فقط عند تثبيت التطبيق من Google Play. إن كان معك كود من معلّمك فاستخدمه بالأسفل."
                : "لا توجد خطط متاحة حالياً. حاول لاحقاً، أو استخدم كود معلّمك بالأسفل.";
        }

        [RelayCommand]
        private async Task Buy(PyExamPlan? plan)
        {
            // A null plan or an active purchase makes the command do nothing.
            if (plan is null || IsPurchasing) return;
            IsPurchasing = true; ErrorMessage = "";
            try
            {
                var (ok, msg) = await _billing.PurchaseAsync(plan.ProductId);
                // The flag is set at once so the page unlocks immediately; Refresh then re-queries
                // billing, whose answer overwrites it when it arrives.
                if (ok) { HasPlaySubscription = true; UpdateSubscriptionStatusText(); Refresh(); }
                else ErrorMessage = msg;
            }
            finally { IsPurchasing = false; }
        }

        [RelayCommand]
        private async Task RestorePurchases()
        {
            HasPlaySubscription = await _billing.HasActiveSubscriptionAsync();
            UpdateSubscriptionStatusText();
            // On no active subscription, the billing service's LastError is shown if present,
            // otherwise a generic not-found message.
            ErrorMessage = HasPlaySubscription ? "" : (_billing.LastError ?? "لم يُعثر على اشتراك سارٍ على هذا الحساب.");
        }

        private void UpdateSubscriptionStatusText()
        {
            DateTime? expiry = _sub.ExpiresAt;
            // A Play subscription takes precedence over a code-based one; for the latter the
            // expiry is shown in local time as yyyy-MM-dd, and the text is empty when neither
            // applies.
            SubscriptionStatus = HasPlaySubscription
                ? $"اشتراكك عبر Google Play فعّال"
                : IsSubscribed && expiry != null
                    ? $"اشتراكك ساري حتى {expiry.Value.ToLocalTime():yyyy-MM-dd}"
                    : "";

            // With a Play subscription the block reasons from the code-based subscription service
            // are ignored; any reason not matched below gives an empty LockReason.
            if (HasPlaySubscription) { LockReason = ""; return; }
            LockReason = _sub.LastBlockReason switch
            {
                PyExamBlockReason.Expired              => "انتهت صلاحية اشتراكك. أدخل كوداً جديداً للمتابعة.",
                PyExamBlockReason.ClockTampered        => "تم رصد تغيير في ساعة الجهاز. صحّح التاريخ وأعد المحاولة.",
                PyExamBlockReason.OfflineGraceExpired  => "تعذّر التحقق من اشتراكك منذ فترة. اتصل بالإنترنت مرة واحدة للمتابعة.",
                _ => ""
            };
        }

        private async Task RefreshAdminStatusAsync()
        {
            IsAdmin = await _exam.CheckAdminAsync();
            DeviceUid = _exam.DeviceUid;
        }

        private async Task LoadAssignedChallengesAsync()
        {
            var code = _exam.JoinedClassCode;
            // With no joined class the list is left as it was.
            if (code is null) return;
            var challenges = await _exam.GetChallengesAsync(code);
            var results    = await _exam.GetMyResultsAsync(code);
            // Results are matched by challenge Id: a challenge with a result gets Attempted,
            // MyScore and MySolved filled in, others keep their defaults. The bound collection is
            // replaced only after both calls have returned.
            foreach (var ch in challenges)
                if (results.TryGetValue(ch.Id, out var r)) { ch.Attempted = true; ch.MyScore = r.Score; ch.MySolved = r.Passed; }
            AssignedChallenges.Clear();
            foreach (var ch in challenges) AssignedChallenges.Add(ch);
        }

        [RelayCommand]
        private async Task RedeemPromo()
        {
            ErrorMessage = "";
            PromoMessage = "";
            await RunSafe(async () =>
            {
                // On failure the entered code is kept so it can be corrected, and the message goes
                // to PromoMessage rather than ErrorMessage.
                var (ok, msg) = await _sub.RedeemPromoAsync(PromoCodeInput);
                if (!ok) { PromoMessage = msg; return; }
                PromoCodeInput = "";
                IsSubscribed = true;
                UpdateSubscriptionStatusText();
                SubscriptionStatus = msg;
                Refresh();
            }, "جارٍ تفعيل الاشتراك...");
        }

        // ===== التفعيل والانضمام =====
        [RelayCommand]
        private async Task ActivateTeacher()
        {
            ErrorMessage = "";
            await RunSafe(async () =>
            {
                var (ok, msg) = await _exam.ActivateTeacherAsync(TeacherCodeInput);
                // On failure the input stays in place and the service message is shown.
                if (!ok) { ErrorMessage = msg; return; }
                TeacherCodeInput = "";
                Refresh();
            }, "جارٍ التحقق من الكود...");
        }

        [RelayCommand]
        private async Task JoinClass()
        {
            ErrorMessage = "";
            await RunSafe(async () =>
            {
                // Both inputs are cleared only after a successful join; Refresh then sets IsJoined
                // and loads the class's challenges.
                var (ok, msg) = await _exam.JoinClassAsync(JoinCodeInput, JoinNameInput);
                if (!ok) { ErrorMessage = msg; return; }
                JoinCodeInput = "";
                JoinNameInput = "";
                Refresh();
            }, "جارٍ الانضمام للفصل...");
        }

        [RelayCommand]
        private async Task CreateClass()
        {
            ErrorMessage = "";
            // Names under two characters after trimming, such as "A" or " b ", are rejected before
            // any call, though the untrimmed input is what gets sent.
            if (NewClassNameInput.Trim().Length < 2)
            {
                ErrorMessage = "اسم الفصل يجب أن يكون حرفين على الأقل";
                return;
            }
            await RunSafe(async () =>
            {
                var created = await _exam.CreateClassAsync(NewClassNameInput);
                // A null result is treated as a connection failure and the input is kept.
                if (created is null) { ErrorMessage = "تعذّر إنشاء الفصل. تحقق من الإنترنت"; return; }
                NewClassNameInput = "";
                Refresh();
            }, "جارٍ إنشاء الفصل...");
        }

        [RelayCommand]
        private async Task CopyJoinCode(string? code)
        {
            // Null or empty codes are ignored so nothing is written to the clipboard.
            if (string.IsNullOrEmpty(code)) return;
            await Clipboard.SetTextAsync(code);
        }

        [RelayCommand]
        private async Task OpenClass(PyExamMyClass? cls)
        {
            if (cls is null) return;
            // The dashboard view model is resolved from the container and loaded with the class
            // code and name before its page is pushed.
            var vm = _services.GetRequiredService<PyExamClassDashboardViewModel>();
            vm.Load(cls.Code, cls.Name);
            await Shell.Current.Navigation.PushAsync(new PyExamClassDashboardPage(vm));
        }

        // ===== الفصل الحالي (الطالب) =====
        [RelayCommand]
        private async Task OpenChallenge(PyExamChallenge? challenge)
        {
            // The class code is read from the service, so the command does nothing when no class
            // is joined or no challenge was passed.
            var code = _exam.JoinedClassCode;
            if (challenge is null || code is null) return;
            var vm = _services.GetRequiredService<PyExamChallengeViewModel>();
            vm.Load(code, challenge);
            await Shell.Current.Navigation.PushAsync(new PyExamChallengePage(vm));
        }

        [RelayCommand]
        private async Task OpenLeaderboard()
        {
            var code = _exam.JoinedClassCode;
            if (code is null) return;
            var vm = _services.GetRequiredService<PyExamLeaderboardViewModel>();
            // JoinedClassName is empty when the service had no stored name, as set in Refresh.
            vm.Load(code, JoinedClassName);
            await Shell.Current.Navigation.PushAsync(new PyExamLeaderboardPage(vm));
        }

        // ===== تنقّل =====
        [RelayCommand]
        private async Task OpenRevisions()
        {
            var vm = _services.GetRequiredService<PyExamRevisionsViewModel>();
            await Shell.Current.Navigation.PushAsync(new PyExamRevisionsPage(vm));
        }

        [RelayCommand]
        private async Task OpenMyResults()
        {
            var vm = _services.GetRequiredService<PyExamMyResultsViewModel>();
            await Shell.Current.Navigation.PushAsync(new PyExamMyResultsPage(vm));
        }

        [RelayCommand]
        private async Task OpenAdmin()
        {
            var vm = _services.GetRequiredService<PyExamAdminViewModel>();
            await Shell.Current.Navigation.PushAsync(new PyExamAdminPage(vm));
        }

        [RelayCommand]
        private Task CopyDeviceUid()          => Clipboard.SetTextAsync(DeviceUid);
    }
}
