/*
 * Abstract base for serializable records that holds an id and a local creation time, and raises
 * PropertyChanged with the property's name whenever either setter runs. Serialization works on the
 * fields, so deserialized values bypass the setters and raise no events.
 */
using System;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Runtime.Serialization;

namespace Dorrivan.FtpServer
{
  [DataContract]
  public abstract class Base : INotifyPropertyChanged
  {
    public event PropertyChangedEventHandler PropertyChanged;

    public virtual void NotifyPropertyChanged<TResult>(Expression<Func<Base, TResult>> property)
    {
      // Throws InvalidCastException unless the lambda body is a plain member access such as m =>
      // Id.
      var memberName = ((MemberExpression)property.Body).Member.Name;
      if (PropertyChanged != null)
      {
        PropertyChanged(this, new PropertyChangedEventArgs(memberName));
      }
    }

    /// <summary>
    /// Raises the event with the caller-supplied sender rather than this.
    /// </summary>
    public virtual void NotifyPropertyChanged(object sender, string propertyName)
    {
      if (PropertyChanged != null)
      {
        PropertyChanged(sender, new PropertyChangedEventArgs(propertyName));
      }
    }

    [DataMember]
    private int _id;
    public int Id
    {
      get { return _id; }
      set
      {
        _id = value;
        // Fires on every assignment, even when the value is unchanged.
        NotifyPropertyChanged(m => Id);
      }
    }

          [DataMember]
    protected DateTime _tsInsert;
    public DateTime TsInsert
    {
      get { return _tsInsert; }
      set
      {
        _tsInsert = value;
        NotifyPropertyChanged(m => TsInsert);
      }
    }

    protected Base()
    {
      this._tsInsert = DateTime.Now;
    }

    /// <summary>
    /// Copies only the values; event subscribers stay with b.
    /// </summary>
    protected Base(Base b)
    {
      this._id = b._id;
      this._tsInsert = b._tsInsert;
    }
  }
}
