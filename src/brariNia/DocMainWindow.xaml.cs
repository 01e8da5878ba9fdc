using Microsoft.Win32;
using System.Net.Http;
using System.Text.Json;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace brariNia {
  public partial class DocMainWindow : Window {
  }
}
