using System.Windows;
using Scene.Runtime;

namespace Scene
{
	public partial class App : Application
	{
		private static SceneRuntime _runtime;

		public static SceneRuntime GetRuntime()
		{
			return _runtime;
		}

		public bool IsHiddenOnStatup { get; private set; }

		public bool IsExitApplicationRequest { get; private set; }

		public void UpdateSystemParameters()
		{
		}

		public void SetMainWindow(MainWindow window)
		{
		}
	}
}
