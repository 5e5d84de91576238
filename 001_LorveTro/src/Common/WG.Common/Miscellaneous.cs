/*
 * Isolator lets callers enumerate a snapshot: each GetEnumerator call copies the source into a new
 * ArrayList, so later changes to the source do not affect that loop.
 */
using System.Collections;

namespace WG.Common {
  public class Isolator : IEnumerable {
    private readonly IEnumerable _enumerable;

    public Isolator(IEnumerable enumerable) {
      this._enumerable = enumerable;
    }

    public IEnumerator GetEnumerator() {
      ArrayList isolated = new ArrayList();
      foreach (object item in this._enumerable) {
        isolated.Add(item);
      }

      return isolated.GetEnumerator();
    }
  }
}
