/*
 * Base for JSON data objects, providing serialization hooks and an optional expiry measured from
 * the object's creation.
 */
using System;

namespace Drasario.Core.Network
{
  public abstract class JsonDTO
  {
    public abstract string ToJsonString();
    protected abstract T ToResponseObject<T>(string json);
    
    private DateTime _expirationTime = DateTime.MinValue;
    private readonly DateTime _creationTime = DateTime.Now;

    public double ExpirationTimeSeconds
    {
      // Expiry counts from creation, not from when it is set: a DTO created at time T and given 60
      // expires at T plus 60 seconds.
      set { _expirationTime = _creationTime.AddSeconds(value); }
    }

    public bool IsDataExpired()
    {
      // A DTO whose expiry was never set always counts as expired.
      if (DateTime.MinValue.Equals(_expirationTime))
      {
        return true;
      }
      return DateTime.Now > _expirationTime;
    }

    public override string ToString()
    {
      return ToJsonString();
    }
  }
}
