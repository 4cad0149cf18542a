using System;
using System.Threading.Tasks;
using Evvitra.Business.Interfaces.Services;
using Evvitra.Data.Models.DTOs;
using Evvitra.UI.WpfApp.ViewModels.Base;

namespace Evvitra.UI.WpfApp.ViewModels
{
    /// <summary>
    /// ViewModel para la pantalla de apertura y cierre de caja.
    /// Al abrir la app se consulta si hay caja activa.
    /// </summary>
    public class CashSessionViewModel : BaseViewModel
    {
        private readonly ICashSessionService _cashSessionService;

        private CashSessionDto? _activeSession;
        private decimal _initialCash;
        private decimal _actualCash;
        private string _notes = string.Empty;
        private string _statusMessage = string.Empty;
        private bool _isBusy;

        public override string HelpTopicId => "cash-session";

        public CashSessionViewModel(ICashSessionService cashSessionService)
        {
            _cashSessionService = cashSessionService;

            // Se habilita open solo si no hay sesión activa y no está procesando
            OpenSessionCommand = new AsyncRelayCommand(
                OpenSessionAsync,
                () => !IsBusy && _activeSession == null);

            // Se habilita close solo si hay sesión activa y no está procesando
            CloseSessionCommand = new AsyncRelayCommand(
                CloseSessionAsync,
                () => !IsBusy && _activeSession != null);

            // Se habilita continuar solo si ya hay sesión activa
            ContinueCommand = new RelayCommand(
                OnContinue,
                () => _activeSession != null);
        }

        /// <summary>Sesión de caja actualmente abierta. Null si no hay ninguna. Se puede consultar desde cualquier pantalla.</summary>
        public CashSessionDto? ActiveSession
        {
            get => _activeSession;
            private set
            {
                // HasActiveSession and NoActiveSession are computed from the field, so they are
                // raised here by hand after each change.
                SetProperty(ref _activeSession, value);
                OnPropertyChanged(nameof(HasActiveSession));
                OnPropertyChanged(nameof(NoActiveSession));
            }
        }

        public bool HasActiveSession => _activeSession != null;
        public bool NoActiveSession  => _activeSession == null;

        /// <summary>Fondo inicial a ingresar al abrir la caja. Se enlaza al campo de texto en la vista.</summary>
        public decimal InitialCash
        {
            get => _initialCash;
            set => SetProperty(ref _initialCash, value);
        }

        /// <summary>Efectivo real contado al cerrar la caja. Se enlaza al campo de texto en la vista.</summary>
        public decimal ActualCash
        {
            get => _actualCash;
            set => SetProperty(ref _actualCash, value);
        }

        /// <summary>Notas opcionales de apertura o cierre.</summary>
        public string Notes
        {
            get => _notes;
            set => SetProperty(ref _notes, value);
        }

        /// <summary>Mensaje descriptivo del resultado de la última operación.</summary>
        public string StatusMessage
        {
            get => _statusMessage;
            set
            {
                // HasStatusMessage is raised only when the text actually changes.
                if (SetProperty(ref _statusMessage, value))
                    OnPropertyChanged(nameof(HasStatusMessage));
            }
        }

        /// <summary>
        /// An empty string means no message. StatusMessage is cleared at the start of every
        /// operation.
        /// </summary>
        public bool HasStatusMessage => !string.IsNullOrEmpty(_statusMessage);

        /// <summary>Indica que se está procesando una operación. Deshabilita los botones mientras es true.</summary>
        public bool IsBusy
        {
            get => _isBusy;
            set => SetProperty(ref _isBusy, value);
        }

        /// <summary>Comando para abrir una nueva sesión de caja.</summary>
        public AsyncRelayCommand OpenSessionCommand { get; }

        /// <summary>Comando para cerrar la sesión de caja activa.</summary>
        public AsyncRelayCommand CloseSessionCommand { get; }

        /// <summary>Comando para continuar al Dashboard si ya hay caja activa.</summary>
        public RelayCommand ContinueCommand { get; }

        /// <summary>
        /// Se dispara cuando la caja ya está abierta y el usuario puede continuar al Dashboard.
        /// </summary>
        public event Action<CashSessionDto>? SessionReady;

        /// <summary>
        /// Se dispara cuando el cierre de caja fue exitoso.
        /// </summary>
        public event Action? SessionClosed;

        /// <summary>
        /// Carga inicial — consulta si ya hay una sesión abierta.
        /// </summary>
        public async Task LoadAsync()
        {
            // Set before the call, so the Open and Close CanExecute checks return false while the
            // query runs.
            IsBusy        = true;
            StatusMessage = string.Empty;

            try
            {
                ActiveSession = await _cashSessionService.GetActiveSessionAsync();
            }
            catch (Exception ex)
            {
                // On error, ActiveSession keeps its previous value and the message shows the
                // cause.
                StatusMessage = $"Error al consultar la caja: {ex.Message}";
            }
            finally
            {
                // Reset even when the call throws, so the buttons do not stay disabled.
                IsBusy = false;
            }
        }

        private async Task OpenSessionAsync()
        {
            IsBusy        = true;
            StatusMessage = string.Empty;

            try
            {
                var dto = new OpenCashSessionDto
                {
                    InitialCash = InitialCash,
                    Notes       = Notes
                };

                var session   = await _cashSessionService.OpenSessionAsync(dto);
                ActiveSession = session;
                // Notes are cleared only after a successful open. InitialCash keeps the entered
                // amount.
                Notes         = string.Empty;
            }
            catch (Exception ex)
            {
                // On failure ActiveSession stays null and Notes are kept, so the user can retry.
                StatusMessage = ex.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }

        private async Task CloseSessionAsync()
        {
            IsBusy        = true;
            StatusMessage = string.Empty;

            try
            {
                var dto = new CloseCashSessionDto
                {
                    ActualCash = ActualCash,
                    Notes      = Notes
                };

                await _cashSessionService.CloseSessionAsync(dto);

                // The local session is cleared only after the service confirmed the close.
                ActiveSession = null;
                ActualCash    = 0;
                Notes         = string.Empty;

                // Raised after the fields are reset, so handlers see no active session.
                SessionClosed?.Invoke();
            }
            catch (Exception ex)
            {
                // A failed close keeps the session, the counted cash and the notes as they were.
                StatusMessage = ex.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }

        private void OnContinue()
        {
            // Repeats the CanExecute condition so SessionReady never fires with null.
            if (_activeSession != null)
                SessionReady?.Invoke(_activeSession);
        }
    }
}
