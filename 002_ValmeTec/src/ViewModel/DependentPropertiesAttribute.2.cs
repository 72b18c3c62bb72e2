using System;

namespace ValmeTec.ViewModel {

  // defines the set of properties that need to be notified and updated after a given property has been changed
  public class DependentPropertiesAttribute : Attribute {

    private readonly string[] properties;
    public string[] Properties { get { return properties; } }
  }
}
