/*
 * Common base giving each view model CommunityToolkit.Mvvm property-change notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace ZendeLia.Receiver.App.ViewModels;

public abstract class ViewModelBase : ObservableObject
{
}
