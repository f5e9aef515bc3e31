/*
 * Holds one observable double for data binding: every assignment to Value stores it and raises
 * PropertyChanged named "Value", so bound views refresh; it starts at 0.003.
 */
using System.Runtime.CompilerServices;

namespace SIM100_GUI
{ 
    public class StyledViewBinder : System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        private double _value;
        public double Value
        {
            get { return _value; }
            set
            {
                _value = value;
                // Raised on every set, even when the new value equals the old one.
                OnPropertyChanged("Value");
            }
        }
  
        public StyledViewBinder()
        {
            Value = 0.003;
        }
        protected virtual void OnPropertyChanged(string propertyName = null)
        {
            // With no subscribers the event is null, so the check skips raising.
            if (PropertyChanged != null)
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }
}
