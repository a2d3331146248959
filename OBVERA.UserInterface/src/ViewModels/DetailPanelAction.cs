/*
 * Pairs a display label with the command a detail panel button runs.
 */
using System.Windows.Input;

namespace OBVERA.UserInterface.ViewModels;

public sealed record DetailPanelAction(string Label, ICommand Command);
