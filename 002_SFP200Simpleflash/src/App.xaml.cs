using System.Windows;

namespace SFP200_Simpleflash {
	public partial class App : Application {
	}
}
