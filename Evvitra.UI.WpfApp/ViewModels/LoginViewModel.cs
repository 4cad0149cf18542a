/*
 * Drives the login screen. On each attempt it first asks the provisioning service whether this
 * device must enroll, registers the device with the entered code when needed, then authenticates
 * with the trimmed username and the password passed as the command parameter. Success raises
 * LoginSucceeded, and the handled exception types become ErrorMessage. The constructor seeds
 * RequiresDeviceEnrollment from the service so the activation fields can show before the first
 * attempt.
 */
using Evvitra.Business.Interfaces.Services;
using Evvitra.UI.WpfApp.ViewModels.Base;

using System;
using System.Net.Http;

namespace Evvitra.UI.WpfApp.ViewModels;

public class LoginViewModel : BaseViewModel
{
    private readonly IAuthService             _authService;
    private readonly IDeviceProvisioningService _deviceProvisioningService;

    public override string HelpTopicId => "login";

    public LoginViewModel(
        IAuthService authService,
        IDeviceProvisioningService deviceProvisioningService)
    {
        _authService                = authService;
        _deviceProvisioningService  = deviceProvisioningService;
        _requiresDeviceEnrollment   = deviceProvisioningService.RequiresEnrollment;
        // The can-execute predicate reports false while a login attempt is running.
        LoginCommand = new AsyncRelayCommand(LoginAsync, _ => !IsBusy);
    }

    public string Username
    {
        get => _username;
        set => SetProperty(ref _username, value);
    }
    private string _username = string.Empty;

    public string EnrollmentCode
    {
        get => _enrollmentCode;
        set => SetProperty(ref _enrollmentCode, value);
    }
    private string _enrollmentCode = string.Empty;

    /// <summary>When true the login screen expands to show licence activation fields.</summary>
    public bool RequiresDeviceEnrollment
    {
        get => _requiresDeviceEnrollment;
        // The setter is private, so after construction only LoginAsync changes this flag.
        private set => SetProperty(ref _requiresDeviceEnrollment, value);
    }
    private bool _requiresDeviceEnrollment;

    public string ErrorMessage
    {
        get => _errorMessage;
        // HasError is re-announced only when the message value actually changes.
        set { if (SetProperty(ref _errorMessage, value)) OnPropertyChanged(nameof(HasError)); }
    }
    private string _errorMessage = string.Empty;

    public bool IsBusy
    {
        get => _isBusy;
        set => SetProperty(ref _isBusy, value);
    }
    private bool _isBusy;

    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

    public AsyncRelayCommand LoginCommand { get; }

    public event Action? LoginSucceeded;

    private async Task LoginAsync(object? parameter)
    {
        // The password arrives as the command parameter rather than as a bound property. A null or
        // non-string parameter becomes an empty string, which is still sent to LoginAsync.
        var password = parameter as string ?? string.Empty;
        ErrorMessage = string.Empty;
        IsBusy       = true;

        try
        {
            // Enrollment is re-checked on every attempt instead of relying on the value read in
            // the constructor, so the view follows the current state.
            RequiresDeviceEnrollment = await _deviceProvisioningService.CheckRequiresEnrollmentAsync();

            if (RequiresDeviceEnrollment)
            {
                // A missing code is thrown as InvalidOperationException so that it reaches the
                // same catch that displays the message.
                if (string.IsNullOrWhiteSpace(EnrollmentCode))
                    throw new InvalidOperationException("Ingresa el código de activación de esta caja.");

                await _deviceProvisioningService.RegisterAsync(EnrollmentCode);
                // The flag is cleared only after RegisterAsync returns, so if registration throws,
                // the activation fields stay visible.
                RequiresDeviceEnrollment = false;
            }

            // If registration succeeds but login fails, the next attempt starts again from the
            // enrollment check.
            await _authService.LoginAsync(Username.Trim(), password);
            LoginSucceeded?.Invoke();
        }
        catch (UnauthorizedAccessException ex)
        {
            ErrorMessage = ex.Message;
        }
        catch (InvalidOperationException ex)
        {
            ErrorMessage = ex.Message;
        }
        catch (HttpRequestException)
        {
            ErrorMessage = "No fue posible comunicarse con la API de Evvavo.";
        }
        finally
        {
            // The enrollment code is cleared after every attempt, whether it succeeded or failed,
            // so a retry requires entering it again.
            EnrollmentCode = string.Empty;
            IsBusy         = false;
        }
    }
}
