using System;
using System.IO;
using System.Windows.Input;
using Microsoft.Win32;

namespace ToolControlGUI.Shared.FileManagement
{
    public enum FilePickerTypes
    {
        /// <summary>
        /// A folder is picked; it is recognised by a file of a known name inside it.
        /// </summary>
        Directory,
    }

    /// <summary>
    /// Lets the user pick a folder that holds a known file. The callback gets that file's full
    /// path, or null when the user cancels.
    /// </summary>
    public class FilePickerOverlayVM : AbstractOverlayVM
    {
        private readonly Action<string> mCallback;
        private readonly bool mMustExist;
        private string mSelectedPath;

        /// <param name="mustExist">whether the folder must already hold <paramref name="fileName"/></param>
        /// <param name="fileName">the file that marks the folder</param>
        public FilePickerOverlayVM(string title, FilePickerTypes pickerType, bool mustExist, Action<string> callback, IDisplayManagerInfo info, string fileName) : base(info)
        {
            Title = title;
            PickerType = pickerType;
            mMustExist = mustExist;
            mCallback = callback;
            FileName = fileName;
            BrowseCommand = new OverlayCommand(info, x => Browse());
            SelectCommand = new OverlayCommand(info, x => Select(), () => IsValid);
            CancelCommand = new OverlayCommand(info, x => Cancel());
        }

        public ICommand BrowseCommand { get; }
        public ICommand SelectCommand { get; }
        public ICommand CancelCommand { get; }

        public string Title { get; }
        public FilePickerTypes PickerType { get; }
        public string FileName { get; }

        public string SelectedPath
        {
            get => mSelectedPath;
            set
            {
                mSelectedPath = value;
                OnPropertyChanged(nameof(SelectedPath));
                OnPropertyChanged(nameof(IsValid));
            }
        }

        public bool IsValid =>
            System.IO.Directory.Exists(mSelectedPath) && (!mMustExist || File.Exists(Path.Combine(mSelectedPath, FileName)));

        /// <summary>
        /// Lets the user find the marking file with the system's file dialog.
        /// </summary>
        public void Browse()
        {
            var selected = ThreadHelper.LaunchOnUIThreadWithExceptionsOnCallingThread(() =>
            {
                var dialog = new OpenFileDialog { FileName = FileName, Filter = $"{FileName}|{FileName}", CheckFileExists = mMustExist };
                return dialog.ShowDialog() == true ? dialog.FileName : null;
            });
            if (selected != null)
            {
                SelectedPath = Path.GetDirectoryName(selected);
            }
        }

        public void Select()
        {
            if (!IsValid)
            {
                return;
            }
            OnFinished();
            mCallback?.Invoke(Path.Combine(mSelectedPath, FileName));
        }

        public void Cancel()
        {
            OnFinished();
            mCallback?.Invoke(null);
        }
    }
}
