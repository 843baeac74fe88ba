using System.Windows;

namespace Obrovex.App;

public partial class App : Application;
