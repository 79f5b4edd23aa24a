/*
 * Shows a message asynchronously, tagged with one of four ToastType levels and Info by default.
 */
using System.Threading.Tasks;

namespace PyStudio.Services.Interfaces
{
    public interface IToastService
    {
        Task ShowAsync(string message, ToastType type = ToastType.Info);
    }
    public enum ToastType {
        Info,
        Success,
        Warning,
        Error
    }

}
