using System.ComponentModel;

namespace SFP200_Simpleflash {
	/// <summary>
	/// The texts of the flasher's labels: test_test is the progress message, fw_name the chosen
	/// firmware file.
	/// </summary>
	public class DataBindingFiddle : INotifyPropertyChanged {
		public event PropertyChangedEventHandler PropertyChanged;
		string _test_test, _fw_name;

		public string test_test {
			get { return _test_test; }
			set { _test_test = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("test_test")); }
		}

		public string fw_name {
			get { return _fw_name; }
			set { _fw_name = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("fw_name")); }
		}
	}
}
