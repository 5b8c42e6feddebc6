using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
#region Designer generated code

namespace Obrotro.Fenvavel.LegacyCbp.CBPTypes {

  #region Enums
  /// <summary>
  /// Mirrors a socket address family list. Value 1 is a separate entry from 0 although both mean
  /// unspecified, so code must treat both alike.
  /// </summary>
  public enum AddressFamily {
    /// <summary>
    ///  Default. Same as UNSPECIFIED.
    /// </summary>
    [pbr::OriginalName("UNKNOWN")] Unknown = 0,
    /// <summary>
    ///  Unspecified.
    /// </summary>
    [pbr::OriginalName("UNSPECIFIED")] Unspecified = 1,
    /// <summary>
    ///  Local to host (pipes and portals).
    /// </summary>
    [pbr::OriginalName("UNIX")] Unix = 2,
    /// <summary>
    ///  Internetwork: UDP, TCP, etc.
    /// </summary>
    [pbr::OriginalName("INTER_NETWORK")] InterNetwork = 3,
    /// <summary>
    ///  Arpanet imp addresses.
    /// </summary>
    [pbr::OriginalName("IMP_LINK")] ImpLink = 4,
    /// <summary>
    ///  Pup protocols.
    /// </summary>
    [pbr::OriginalName("PUP")] Pup = 5,
    /// <summary>
    ///  Mit chaos protocols.
    /// </summary>
    [pbr::OriginalName("CHAOS")] Chaos = 6,
    /// <summary>
    ///  Xerox ns protocols.
    /// </summary>
    [pbr::OriginalName("NS")] Ns = 7,
    /// <summary>
    ///  Ipx or SPX.
    /// </summary>
    [pbr::OriginalName("IPX")] Ipx = 8,
    /// <summary>
    ///  ISO protocols.
    /// </summary>
    [pbr::OriginalName("ISO")] Iso = 9,
    /// <summary>
    ///  OSI is ISO.
    /// </summary>
    [pbr::OriginalName("OSI")] Osi = 10,
    /// <summary>
    ///  European computer manufacturers.
    /// </summary>
    [pbr::OriginalName("ECMA")] Ecma = 11,
    /// <summary>
    ///  Dataketc.
    /// </summary>
    [pbr::OriginalName("DATA_KIT")] DataKit = 12,
    /// <summary>
    ///  Ccittprotocols, X.25 etc.
    /// </summary>
    [pbr::OriginalName("CCITT")] Ccitt = 13,
    /// <summary>
    ///  Ibmsna.
    /// </summary>
    [pbr::OriginalName("SNA")] Sna = 14,
    /// <summary>
    ///  Digital decnet.
    /// </summary>
    [pbr::OriginalName("DEC_NET")] DecNet = 15,
    /// <summary>
    /// Data link interface.
    /// </summary>
    [pbr::OriginalName("DATA_LINK")] DataLink = 16,
    /// <summary>
    ///  Laboratory for applications computer networks.
    /// </summary>
    [pbr::OriginalName("LAT")] Lat = 17,
    /// <summary>
    ///  Hyperchannel.
    /// </summary>
    [pbr::OriginalName("HYPER_CHANNEL")] HyperChannel = 18,
    /// <summary>
    /// AppleTalk addresses.
    /// </summary>
    [pbr::OriginalName("APPLE_TALK")] AppleTalk = 19,
    /// <summary>
    ///  Net bios addresses.
    /// </summary>
    [pbr::OriginalName("NET_BIOS")] NetBios = 20,
    /// <summary>
    ///  Microsoft vocaltec addresses.
    /// </summary>
    [pbr::OriginalName("VOICE_VIEW")] VoiceView = 21,
    /// <summary>
    ///  Firefox protocol.
    /// </summary>
    [pbr::OriginalName("FIRE_FOX")] FireFox = 22,
    /// <summary>
    ///  Banyan.
    /// </summary>
    [pbr::OriginalName("BANYAN")] Banyan = 23,
    /// <summary>
    ///  Native atm services.
    /// </summary>
    [pbr::OriginalName("ATM")] Atm = 24,
    /// <summary>
    ///  Internetwork version 6.
    /// </summary>
    [pbr::OriginalName("INTER_NETWORK_V_6")] InterNetworkV6 = 25,
    /// <summary>
    ///  Microsoft cluster products.
    /// </summary>
    [pbr::OriginalName("CLUSTER")] Cluster = 26,
    /// <summary>
    ///  Ieee 1284.4 wg af.
    /// </summary>
    [pbr::OriginalName("IEEE_12844")] Ieee12844 = 27,
    /// <summary>
    ///  Ir da.
    /// </summary>
    [pbr::OriginalName("IRDA")] Irda = 28,
    /// <summary>
    ///  Designie networks design open management system.
    /// </summary>
    [pbr::OriginalName("NETWORK_DESIGNERS")] NetworkDesigners = 29,
    /// <summary>
    ///  Must be last.
    /// </summary>
    [pbr::OriginalName("MAX")] Max = 30,
  }

  #endregion

  #region Messages
  #endregion

}

#endregion Designer generated code
