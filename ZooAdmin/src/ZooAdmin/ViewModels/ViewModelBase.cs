using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq.Expressions;

namespace ZooAdmin.ViewModels
{
  /// <summary>
  /// Property change notification for the view models that the forms bind to.
  /// </summary>
  internal abstract class ViewModelBase : INotifyPropertyChanged
  {
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Stores the value and raises PropertyChanged; returns false, and raises nothing, when the
    /// value is unchanged.
    /// </summary>
    protected bool SetProperty<T>(T value, ref T field, string propertyName)
    {
      if (EqualityComparer<T>.Default.Equals(field, value))
        return false;
      field = value;
      RaisePropertyChanged(propertyName);
      return true;
    }

    protected void RaisePropertyChanged<T>(Expression<Func<T>> property)
    {
      RaisePropertyChanged(((MemberExpression)property.Body).Member.Name);
    }

    protected void RaisePropertyChanged(string propertyName)
    {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
  }
}
