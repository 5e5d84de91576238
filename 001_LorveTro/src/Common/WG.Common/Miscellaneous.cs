using System.Collections;

namespace WG.Common {
  public class Isolator : IEnumerable {
    private readonly IEnumerable _enumerable;

    public Isolator(IEnumerable enumerable) {
      this._enumerable = enumerable;
    }

    public IEnumerator GetEnumerator() {
      ArrayList isolated = new ArrayList();
      foreach (object o in this._enumerable) {
        isolated.Add(o);
      }

      return isolated.GetEnumerator();
    }
  }
}
