using System;
using System.Windows;

namespace ProgressiveVideo
{
    public class App : System.Windows.Application
    {
        [System.STAThreadAttribute()]
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public static void Main()
        {
            App app = new App();
            app.InitializeComponent();
            app.Run();
        }

        void OnStartup(object sender, StartupEventArgs e)
        {
          StartupUri = new Uri("MainWindow.xaml", UriKind.Relative);

        }
   
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent()
        {
            this.Startup += new System.Windows.StartupEventHandler(OnStartup);
        }
    }
}
