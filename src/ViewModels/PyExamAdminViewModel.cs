/*
 * Backs the admin screen: it lists class summaries from the exam service and lets the admin open a
 * class, delete a class, or move to other exam management pages. Refresh reloads the Classes
 * collection by clearing it and filling it again. Each navigation command gets its target view
 * model from the service provider and pushes a page built around it onto the Shell navigation
 * stack. Opening a class first hands the class code and name to the dashboard view model. Deletion
 * asks for confirmation and removes the row locally only after the service reports success.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using PyStudio.Models;
using PyStudio.Services.Interfaces;
using PyStudio.Views;

namespace PyStudio.ViewModels
{
    /// <summary>لوحة الأدمن: عرض الفصول وإدارتها (فتح / حذف).</summary>
    public partial class PyExamAdminViewModel : BaseViewModel
    {
        private readonly IPyExamService _exam;
        /// <summary>
        /// Container that navigation commands use to build each page's view model when it is
        /// needed, so those view models get their dependencies injected.
        /// </summary>
        private readonly IServiceProvider _services;

        /// <summary>
        /// Bound list of class summaries, replaced wholesale on each refresh rather than updated
        /// item by item.
        /// </summary>
        public ObservableCollection<PyExamAdminClassSummary> Classes { get; } = new();

        public PyExamAdminViewModel(IPyExamService exam, IServiceProvider services)
        {
            _exam = exam;
            _services = services;
            Title = "لوحة الأدمن";
        }

        [RelayCommand]
        private Task Refresh() => RunRefresh(LoadAsync, "جارٍ التحميل...");

        private async Task LoadAsync()
        {
            // The fetch is awaited before Clear, so the previous list stays visible until the new
            // data has arrived.
            var classes = await _exam.GetAllClassesAsync();
            Classes.Clear();
            foreach (var c in classes) Classes.Add(c);
        }

        [RelayCommand]
        private async Task OpenClass(PyExamAdminClassSummary? cls)
        {
            if (cls == null) return;
            // Load must receive the class code and name before the page is constructed and pushed.
            var vm = _services.GetRequiredService<PyExamClassDashboardViewModel>();
            vm.Load(cls.Code, cls.Name);
            await Shell.Current.Navigation.PushAsync(new PyExamClassDashboardPage(vm));
        }

        [RelayCommand]
        private async Task DeleteClass(PyExamAdminClassSummary? cls)
        {
            if (cls == null) return;
            // A declined confirmation returns here, before any service call is made.
            if (!await Shell.Current.DisplayAlert("حذف الفصل", $"حذف فصل «{cls.Name}» نهائياً بكل طلابه وتحدياته ونتائجه؟ لا يمكن التراجع.", "حذف", "إلغاء"))
                return;

            await RunSafe(async () =>
            {
                // The row is removed only when the service returns true, so a failed delete leaves
                // the list unchanged.
                if (await _exam.DeleteClassAsync(cls.Code))
                    Classes.Remove(cls);
            }, "جارٍ الحذف...");
        }

        [RelayCommand]
        private async Task OpenExams()
        {
            var vm = _services.GetRequiredService<PyExamExamsListViewModel>();
            await Shell.Current.Navigation.PushAsync(new PyExamExamsListPage(vm));
        }

        [RelayCommand]
        private async Task OpenSeason()
        {
            var vm = _services.GetRequiredService<PyExamSeasonViewModel>();
            await Shell.Current.Navigation.PushAsync(new PyExamSeasonPage(vm));
        }

        [RelayCommand]
        private async Task OpenQuestionBank()
        {
            var vm = _services.GetRequiredService<PyExamQuestionBankViewModel>();
            await Shell.Current.Navigation.PushAsync(new PyExamQuestionBankPage(vm));
        }

        [RelayCommand]
        private async Task OpenRevisions()
        {
            var vm = _services.GetRequiredService<PyExamRevisionsViewModel>();
            await Shell.Current.Navigation.PushAsync(new PyExamRevisionsPage(vm));
        }
    }
}
