using System.ComponentModel;

namespace MobileDeviceManager
{
    /// <summary>
    /// Ред с отметка в списъците с обекти и потребители на DeviceEditWindow; Id -1 е „Всички“.
    /// </summary>
    public class ObjectCheckItem : INotifyPropertyChanged
    {
        private bool _isChecked;

        public int Id { get; set; }
        public string Name { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public bool IsAllSentinel => Id == -1;

        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                if (_isChecked == value)
                    return;
                _isChecked = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
