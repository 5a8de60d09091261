using System.ComponentModel;

namespace Intel.My.MVVM
{
    /// <summary>
    /// Base class for bindable objects: derived classes call SignalPropertyChanged after a change.
    /// </summary>
    public abstract class Observable : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void SignalPropertyChanged(string name)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
