/*
 * Keeps an observable list of SizeItemViewModel entries in step with FilterExludes.ExcludeSizes,
 * matching items by GetComparsionValue rather than by reference. The create form's OnCreated
 * replaces any item with the same value and appends a copy. An item's OnDeleted removes it, and
 * OnUpdated swaps in a fresh view model at the same index. After each change InitList rebuilds
 * ExcludeSizes from the list and IsItemsExist is raised; every removed item is unhooked before it
 * is disposed.
 */
using CommunityToolkit.Mvvm.Input;
using MetaCollect;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace TorneRex
{
    class SizeListViewModel : BaseViewModel
    {

        public ObservableCollection<SizeItemViewModel> SizeItemsViewModels { get; private set; } = new ObservableCollection<SizeItemViewModel>();
        private readonly FilterExludes _filterExcludes;
        private readonly PhotoListService _photoListService;
        private readonly AppEventsMediator _appEventsMediator;

        private bool _showCreateForm;


        public SizeListViewModel(FilterExludes filterSettings, PhotoListService photoListService, AppEventsMediator appEventsMediator) {
            _photoListService = photoListService;
            _appEventsMediator = appEventsMediator;


            _filterExcludes = filterSettings;
            InitSizesViewModels();
            CreateForm = new SizeExcludeFormViewModel(new ExcludeSize(1000, 1000, ExludeSizeComparsionType.LessOrEqual, new List<string>()), true, false);
            CreateForm.OnCreated += OnCreated;
            
            ShowCloseCreateFormCommand = new RelayCommand(ShowCloseCreateForm);
        }

        public ICommand ShowCloseCreateFormCommand { get; }

        /// <summary>
        /// Also raises AddMessage, whose label text is derived from this flag.
        /// </summary>
        public bool ShowCreateForm
        {
            get => _showCreateForm;
            set
            {
                _showCreateForm = value;
                OnPropertyChanged(nameof(ShowCreateForm));
                OnPropertyChanged(nameof(AddMessage));
            }
        }

        


        public string AddMessage => !ShowCreateForm ? "Додати виняток" : "Закрити";

        private void ShowCloseCreateForm()
        {
            ShowCreateForm = !ShowCreateForm;
        }


        public SizeExcludeFormViewModel CreateForm { get; private set; }
        /// <summary>
        /// Computed, so it is raised by hand after each create, delete and update.
        /// </summary>
        public bool IsItemsExist => SizeItemsViewModels.Any();


        /// <summary>
        /// Builds a new collection and swaps it in, raising SizeItemsViewModels so bindings follow
        /// the new instance; only the constructor calls it.
        /// </summary>
        private void InitSizesViewModels() {
            var sizesVms = new ObservableCollection<SizeItemViewModel>();

            foreach (var size in _filterExcludes.ExcludeSizes)
            {
                var vm =new SizeItemViewModel(size, _photoListService, _appEventsMediator);
                vm.OnDeleted += OnDeleted;
                vm.OnUpdated += OnUpdated;
                
                sizesVms.Add(vm);
            }

            SizeItemsViewModels = sizesVms;
            
            OnPropertyChanged(nameof(SizeItemsViewModels));
        }

        /// <summary>
        /// Create New Size
        /// </summary>
        /// <param name="newSize"></param>

        private void OnCreated(ExcludeSize newSize) {

            var targetComparsionValue = newSize.GetComparsionValue();
            // we need to remove this size viewmodel if exists;
            var sizeVMToRemove = SizeItemsViewModels.FirstOrDefault(vm => vm.Size.GetComparsionValue() == targetComparsionValue);

            if (sizeVMToRemove != null) {
                sizeVMToRemove.OnDeleted -= OnDeleted;
                sizeVMToRemove.OnUpdated -= OnUpdated;
                SizeItemsViewModels.Remove(sizeVMToRemove);
                sizeVMToRemove?.Dispose();
            }
            // CreateNewSize gives the item its own copy, so later changes to the instance the form
            // passed in don't reach the stored size.
            var vm = new SizeItemViewModel(CreateNewSize(newSize), _photoListService, _appEventsMediator);
            vm.OnDeleted += OnDeleted;
            vm.OnUpdated += OnUpdated;
            SizeItemsViewModels.Add(vm);
            
            InitList();
            OnPropertyChanged(nameof(IsItemsExist));
        }

        private void OnDeleted(ExcludeSize deleteSize) {
            var comparsionValue = deleteSize.GetComparsionValue();
            var vmToRemove = SizeItemsViewModels.FirstOrDefault(v => v.Size.GetComparsionValue() == comparsionValue);
            if (vmToRemove == null)
                return;

            vmToRemove.OnDeleted -= OnDeleted;
            vmToRemove.OnUpdated -= OnUpdated;
            SizeItemsViewModels.Remove(vmToRemove);
            vmToRemove?.Dispose();

       
            InitList();

            OnPropertyChanged(nameof(IsItemsExist));
        }

        bool isUpdateScheduledToRun;

        private async void OnUpdated(ExcludeSize updatedSize) {
            // Debounce: the first call sets the flag and waits 400 ms. Calls during the wait
            // return at once, and the delayed run uses the size passed to that first call.
            if (isUpdateScheduledToRun)
                return;
            isUpdateScheduledToRun = true;
            await Task.Delay(400);

            var comparsionValue = updatedSize.GetComparsionValue();
            var vmToUpdate = SizeItemsViewModels.FirstOrDefault(v => v.Size.GetComparsionValue() == comparsionValue);
            if (vmToUpdate == null)
            {
                isUpdateScheduledToRun = false;
                return;
            }
            // The index is kept so the replacement stays in place, preserving the order InitList
            // writes to settings.
            var index = SizeItemsViewModels.IndexOf(vmToUpdate);

            vmToUpdate.OnDeleted -= OnDeleted;
            vmToUpdate.OnUpdated -= OnUpdated;
            vmToUpdate?.Dispose();

            var newVm = new SizeItemViewModel(updatedSize, _photoListService, _appEventsMediator);
            newVm.OnDeleted += OnDeleted;
            newVm.OnUpdated += OnUpdated;
            SizeItemsViewModels[index] = newVm;
            InitList();
            

            OnPropertyChanged(nameof(IsItemsExist));
            isUpdateScheduledToRun = false;
        }

        /// <summary>
        /// Re init list in settings
        /// </summary>
        private void InitList() {
            // Overwrites ExcludeSizes with a new list in the list's current order, holding the
            // item view models' own size instances.
            var sizes = SizeItemsViewModels.Select(v => v.Size).ToList();
            _filterExcludes.ExcludeSizes = sizes;
        }


        /// <summary>
        /// Deep copy by a Json.NET round trip; only state that Json.NET serializes and can set back
        /// survives.
        /// </summary>
        public ExcludeSize CreateNewSize(ExcludeSize size) {
            var serializedSize = JsonConvert.SerializeObject(size);
            return JsonConvert.DeserializeObject<ExcludeSize>(serializedSize);
        }

        private bool _disposed;

        /// <summary>
        /// The _disposed guard makes later calls no-ops; it releases the form and every item,
        /// removing handlers first, then empties the list.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (_disposed)
                return;
            if (disposing) {
                CreateForm.OnCreated -= OnCreated;
                CreateForm.Dispose();
                foreach (var vm in SizeItemsViewModels)
                {
                    vm.OnDeleted -= OnDeleted;
                    vm.OnUpdated -= OnUpdated;
                    vm.Dispose();
                }
                SizeItemsViewModels.Clear();
            }
            _disposed = true;
            base.Dispose(disposing);
        }

      

    }
}
