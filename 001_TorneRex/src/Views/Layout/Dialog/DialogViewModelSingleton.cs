/*
 * Hosts one dialog at a time. Its content view model is either resolved from the service provider
 * or passed in. ShowDialog applies the title, button texts and size, disposes any previous content
 * and raises OnOpen. CloseDialog raises OnCancel and OnAnyClose, then resets to defaults and
 * disposes the content. FinishDialog only raises events. While actions are blocked, show, close
 * and finish all return without effect.
 */
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using NLog;
using TorneRex.Properties;  

namespace TorneRex
{
	internal class DialogViewModelSingleton : BaseViewModel
	{
		private readonly IServiceProvider _services;

		public event Action OnOpen;
		public event Action<Dialogs> OnFinish;
		public event Action<Dialogs> OnCancel;
		public event Action<Dialogs> OnAnyClose;
		/// <summary>
		/// When false, ShowDialog, CloseDialog and FinishDialog return immediately.
		/// BlockDialogActions is what toggles it and notifies bindings.
		/// </summary>
		public bool IsCanPerformAction { get; set; } = true;

		public DialogViewModelSingleton(IServiceProvider services)
		{
			_services = services;
			CloseModal = new RelayCommand(CloseDialog);
			FinishModal = new RelayCommand(FinishDialog);
		}

		private BaseViewModel? _current;
		private bool _disposed = false;

		public bool IsActive { get; private set; }
		public Dialogs DialogType { get; private set; }
		public string Title { get; private set; } = Resources.DialogBaseTitle;

		public string OkText { get; private set; } = Resources.DialogOk;
		public string CancelText { get; private set; } = Resources.DialogCancel;

		/// <summary>
		/// "0.2*" is used for large dialogs and "*" for small ones. Both are star-size strings, so
		/// they hold proportions rather than pixels.
		/// </summary>
		private string _dialogPaddings = "0.2*";
		public string DialogPaddings 
		{
			get { return _dialogPaddings; }
			set
			{
				_dialogPaddings = value;
				OnPropertyChanged(nameof(DialogPaddings));
			}
		}

		public BaseViewModel? CurrentContent { get => _current; } 

		public ICommand CloseModal { get; private set; }
		public ICommand FinishModal { get; private set; }

		/// <summary>
		/// Both events are raised before ResetState, so handlers still receive the closing dialog's
		/// type rather than Dialogs.NotSet.
		/// </summary>
		public void CloseDialog()
		{
			if (IsCanPerformAction is false)
			{
				return;
			}
			OnCancel?.Invoke(DialogType);
			OnAnyClose?.Invoke(DialogType);

			ResetState();
			_current?.Dispose();
			_current = null;
			UpdateUI();
		}

		public void BlockDialogActions(bool blockDialog)
		{
			IsCanPerformAction = !blockDialog;
			OnPropertyChanged(nameof(IsCanPerformAction));
		}

		public bool IsForCurrentViewModel(Dialogs viewModelType)
		{
			return DialogType == viewModelType;
		}

		public void ShowDialog<TViewModel>(Dialogs dialogType, bool isLarge = true, string? title = null, string? ok = null, string? cancelText = null) where TViewModel : BaseViewModel
		{
			if(IsCanPerformAction is false)
			{
				return;
			}
			TViewModel viewModel = _services.GetRequiredService<TViewModel>();
			ShowDialog(dialogType, viewModel, isLarge, title, ok, cancelText);
		}

		public void ShowDialog(Dialogs dialogType, BaseViewModel viewModel, bool isLarge = true, string? title = null, string? ok = null, string? cancelText = null)
		{
			if (IsCanPerformAction is false)
			{
				return;
			}
			// A null view model only refreshes bindings and leaves the current dialog, if any, in
			// place.
			if(viewModel is null)
			{
				UpdateUI();
				return;
			}

			DialogType = dialogType;
			// Null or empty arguments keep the current text. If a dialog titled "A" is replaced by
			// one shown without a title and without closing first, the title stays "A".
			if (string.IsNullOrEmpty(title) is false)
			{
				Title = title;
			}
			if (string.IsNullOrEmpty(ok) is false)
			{
				OkText = ok;
			}
			if (string.IsNullOrEmpty(cancelText) is false)
			{
				CancelText = cancelText;
			}
			if (isLarge)
			{
				DialogPaddings = "0.2*";
			}
			else
			{
				DialogPaddings = "*";
			}
			
			IsActive = true;
			// Any earlier content is disposed here, because replacing a dialog skips CloseDialog.
			_current?.Dispose();
			_current = viewModel;

			OnOpen?.Invoke();
			UpdateUI();
		}

		/// <summary>
		/// Raises OnAnyClose before OnFinish, the reverse of CloseDialog's order. It does not reset
		/// state or dispose the content.
		/// </summary>
		private void FinishDialog()
		{
			if (IsCanPerformAction is false)
			{
				return;
			}
			OnAnyClose?.Invoke(DialogType);
			OnFinish?.Invoke(DialogType);
		}

		/// <summary>
		/// DialogPaddings is not listed because its own setter already raises the notification.
		/// </summary>
		private void UpdateUI()
		{
			OnPropertyChanged(nameof(Title));
			OnPropertyChanged(nameof(OkText));
			OnPropertyChanged(nameof(CancelText));
			OnPropertyChanged(nameof(IsActive));
			OnPropertyChanged(nameof(CurrentContent));
			OnPropertyChanged(nameof(DialogType));
			OnPropertyChanged(nameof(IsCanPerformAction));
		}

		/// <summary>
		/// Only DialogPaddings notifies by itself here. The other values need a following UpdateUI
		/// call to reach bindings.
		/// </summary>
		private void ResetState()
		{
			DialogType = Dialogs.NotSet;
			Title = Resources.DialogBaseTitle;
			OkText = Resources.DialogOk;
			CancelText = Resources.DialogCancel;
			IsActive = false;
			DialogPaddings = "0.2*";
		}
		protected override void Dispose(bool disposing)
		{
			if (_disposed)
			{
				return;
			}
			if (disposing)
			{
				_current?.Dispose();
			}

			_disposed = true;
			base.Dispose(disposing);
		}
	}
}
