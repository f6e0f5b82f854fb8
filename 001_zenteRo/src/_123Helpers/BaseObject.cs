using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq.Expressions;

namespace _123Helpers
{
	/// <summary>
	/// Base for bindable objects: raises PropertyChanged, for a setter only when the value differs.
	/// </summary>
	public class BaseObject : INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;

		protected void RaisePropertyChanged(string propertyName)
		{
			PropertyChangedEventHandler handler = PropertyChanged;
			if (handler != null)
			{
				handler(this, new PropertyChangedEventArgs(propertyName));
			}
		}

		protected void RaiseAndSetIfChanged<T>(Expression<Func<T>> property, ref T field, T value)
		{
			if (EqualityComparer<T>.Default.Equals(field, value))
				return;

			field = value;
			RaisePropertyChanged(((MemberExpression)property.Body).Member.Name);
		}
	}
}
