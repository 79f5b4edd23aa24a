using PyStudio;
using PyStudio.Services;
using PyStudio.ViewModels;

namespace PyStudio.Views;

/// <summary>
/// 题库练习页 —— 5 大科统一题库，类型含：单选/多选/填空/程序填空/程序题。
/// </summary>
public partial class PyExamQuestionBankPage : ContentPage;
