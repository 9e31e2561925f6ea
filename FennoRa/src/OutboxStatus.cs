using System.Drawing.Printing;
using System.Media;
using System.Net.NetworkInformation;
using System.Printing;
using System.Text.Json;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Effects;
using Microsoft.Win32;
using QRCoder;

namespace FennoRa;

public enum OutboxStatus { Waiting, Done, NeedsFix, Failed, Held }
