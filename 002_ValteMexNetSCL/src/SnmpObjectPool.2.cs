using System.Collections.Generic;

namespace ValteMex.Net.SCL {
  /// <summary>
  /// Called once per request with the returned values and a status code.
  /// </summary>
  delegate void GetSnmpDataCallback(List<OidValue> lst, SnmpErrorCode code);
}
