/*
 * Protobuf enum for the form of an address. An unset field reads as the zero member, DottedQuad,
 * and OriginalName keeps the proto spelling, so Ipv6 maps to "IPv6".
 */
using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
#region Designer generated code

namespace Obrotro.Fenvavel.LegacyCbp.CBPTypes {

  #region Enums
  public enum AddressType {
    [pbr::OriginalName("DottedQuad")] DottedQuad = 0,
    [pbr::OriginalName("FullyQualifiedDomainName")] FullyQualifiedDomainName = 1,
    [pbr::OriginalName("IPv6")] Ipv6 = 2,
  }

  #endregion

  #region Messages
  #endregion

}

#endregion Designer generated code
