/*
 * Pairs an IP address string with the label shown for it, as an immutable value record.
 */
using System.Net.NetworkInformation;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalbeTra.Server.App.Reports;
using ZalbeTra.Server.Core;

namespace ZalbeTra.Server.App.ViewModels;

public sealed record IpOption(string Ip, string Label);
