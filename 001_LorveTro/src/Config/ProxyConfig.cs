/*
 * Holds a proxy address with an optional user and password from a proxy element, plus Valid, which
 * tells whether a proxy should be used. The parameterless form, used for default settings, is
 * invalid with everything null.
 */
using System;
using System.Xml;
using WG.common.logger;

namespace Xmltv {

  internal class ProxyConfig {
    private readonly string _proxy;
    private readonly string _user;
    private readonly string _password;
    private readonly bool _valid;

    public string Proxy {
      get { return _proxy; }
    }

    public string User {
      get { return _user; }
    }

    public string Password {
      get { return _password; }
    }

    public bool Valid {
      get { return _valid; }
    }
    
    public ProxyConfig() {
      _valid = false;
    }

    public ProxyConfig(XmlElement proxynode) {
      _valid = false;
      if (proxynode.InnerXml != null) {
        _proxy = proxynode.InnerText;
        _valid = true;

        // Empty text means "automatic". Any other value except "automatic" must contain both a
        // colon and a dot. Otherwise it is logged and dropped, and Valid stays false, so
        // "localhost" alone is rejected.
        if (String.IsNullOrEmpty(_proxy)) {
          _proxy = "automatic";
        } else if (_proxy != "automatic") {
          if (!_proxy.Contains(":") || !_proxy.Contains(".")){
            Log.LogLine(Log.Lvl.WARN, "WARNING : invalid or incomplete proxy specification!");
            Log.LogLine(Log.Lvl.WARN, "Proxy " + _proxy + " ignored!");
            _proxy = null;
            _valid = false;
          }
        }
      }

      // Credentials are read only for a valid proxy, so they stay null after a rejected address.
      if (_valid) {
        XmlAttribute xAtt = proxynode.Attributes["user"];
        if (xAtt != null) {
          _user = xAtt.InnerText;
        }
        xAtt = proxynode.Attributes["password"];
        if (xAtt != null) {
          _password = xAtt.InnerText;
        }
      }
    }
  }
}
