// Stand-in for the WPF App class, for the test build only: the linked files call App.Log, and the
// real App is a WPF Application that cannot be built on plain net10.0.
namespace IxroVio;

public static class App
{
    public static void Log(string what, Exception? error = null) { }
}
