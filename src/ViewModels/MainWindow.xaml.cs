using ERechnung.App.Infrastruktur;
using ERechnung.Client;
using ERechnung.Server;
using System.Windows;
using Wpf.Ui.Controls;

namespace ERechnung.App.ViewModels;

/// <summary>Ein Eintrag in der Portal-Navigationsleiste.</summary>
public sealed record NavEintrag(string Titel, SymbolRegular Symbol, Func<object> Erzeugen);
