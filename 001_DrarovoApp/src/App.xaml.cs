/*
 * The Application; its start-up flow comes with the program's start.
 */
using System.Windows;

namespace Drarovo.App;

public partial class App : Application
{
}
