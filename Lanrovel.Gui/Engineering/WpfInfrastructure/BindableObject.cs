using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Lanrovel.Engineering.WpfInfrastructure
{
    /// <summary>Base of the view models: tells the bound views of changed properties.</summary>
    public abstract class BindableObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
