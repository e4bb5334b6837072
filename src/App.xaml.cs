using System;
using System.Windows;

namespace Battery_Insider
{
  /// <summary>
  /// Interaction logic for App.xaml
  /// </summary>
  public class App : System.Windows.Application
  {
    private bool _contentLoaded;

    //show main window 

    [System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
    public void InitializeComponent()
    {
      if (!this._contentLoaded)
      {
        this._contentLoaded = true;

        this.StartupUri = new System.Uri("MainWindow.xaml", System.UriKind.Relative);

        System.Uri resourceLocater = new System.Uri("/Battery Insider;component/app.xaml", System.UriKind.Relative);



        System.Windows.Application.LoadComponent(this, resourceLocater);
      }
    }

    [System.STAThreadAttribute()]
    [System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
    public static void Main()
    {
      App app = new App();
      app.InitializeComponent();
      app.Run();
    }
  }

}
