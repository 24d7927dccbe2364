/*
 * Holds one protobuf message made of string fields, two optional Timestamps, three byte fields and
 * a repeated list of RelayInfo, and moves it between objects and the protobuf wire format. Values
 * come in through the property setters, through MergeFrom from another instance, or through
 * Parser, which builds an empty instance and feeds bytes into InternalMergeFrom. They go out
 * through InternalWriteTo, and CalculateSize predicts the exact length it writes. The writer, the
 * sizer, GetHashCode and MergeFrom all skip empty strings, empty byte strings and null timestamps,
 * so an empty value and an absent one look the same on the wire. Tags the reader does not know are
 * kept and written back out again.
 */
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using Google.Protobuf;
using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
namespace ControlPlane.Contracts.V1 {
  #region Messages
  /// <summary>
  /// The debugger shows the same JSON text as ToString, and nq drops the surrounding quotes.
  /// </summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed class MembershipCertificate : pb::IMessage<MembershipCertificate>, pb::IBufferMessage {
    /// <summary>
    /// Parser creates each instance with the parameterless constructor and then merges the input
    /// bytes into it, so every field the input omits keeps its default.
    /// </summary>
    private static readonly pb::MessageParser<MembershipCertificate> _parser = new pb::MessageParser<MembershipCertificate>(() => new MembershipCertificate());
    /// <summary>
    /// Stays null until the reader meets a tag with no case in InternalMergeFrom; InternalWriteTo
    /// writes it back unchanged, so unrecognised fields survive a parse and re-serialise round
    /// trip.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;
    #region Parser
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<MembershipCertificate> Parser { get { return _parser; } }
    #endregion

    #region Descriptor
    /// <summary>
    /// Index 0 ties this class to the first message type in the ControlPlaneReflection file
    /// descriptor; reordering messages in the schema changes which descriptor this returns.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor { get { return global::ControlPlane.Contracts.V1.ControlPlaneReflection.Descriptor.MessageTypes[0]; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }
    #endregion

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public MembershipCertificate() {
    }

    /// <summary>
    /// Strings and ByteStrings are immutable, so sharing them is enough, but the Timestamps and the
    /// relay list are mutable and are cloned, so later edits to the copy never reach the source.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public MembershipCertificate(MembershipCertificate other) : this() {
      clientId_ = other.clientId_;
      networkId_ = other.networkId_;
      assignedIp_ = other.assignedIp_;
      subnetIp_ = other.subnetIp_;
      issuedAt_ = other.issuedAt_ != null ? other.issuedAt_.Clone() : null;
      expiresAt_ = other.expiresAt_ != null ? other.expiresAt_.Clone() : null;
      controllerSignature_ = other.controllerSignature_;
      controllerPublicKey_ = other.controllerPublicKey_;
      signedPayload_ = other.signedPayload_;
      memberNodePublicKey_ = other.memberNodePublicKey_;
      relayHost_ = other.relayHost_;
      networkName_ = other.networkName_;
      // RepeatedField.Clone also clones each RelayInfo element, which makes the list a deep copy
      // rather than a second reference to the same entries.
      availableRelays_ = other.availableRelays_.Clone();
      relayHostDnsName_ = other.relayHostDnsName_;
      // The unknown-field set is copied too, so a clone serialises to the same bytes as its
      // source.
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public MembershipCertificate Clone() {
      return new MembershipCertificate(this);
    }

    /// <summary>Field number for the "client_id" field.</summary>
    public const int ClientIdFieldNumber = 1;
    private string clientId_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string ClientId {
      get { return clientId_; }
      set {
        // Null is rejected with an ArgumentNullException; use "" to clear the field, which also
        // stops it from being written at all.
        clientId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "network_id" field.</summary>
    public const int NetworkIdFieldNumber = 2;
    private string networkId_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string NetworkId {
      get { return networkId_; }
      set {
        networkId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "assigned_ip" field.</summary>
    public const int AssignedIpFieldNumber = 3;
    private string assignedIp_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string AssignedIp {
      get { return assignedIp_; }
      set {
        assignedIp_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "subnet_ip" field.</summary>
    public const int SubnetIpFieldNumber = 4;
    private string subnetIp_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string SubnetIp {
      get { return subnetIp_; }
      set {
        subnetIp_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "issued_at" field.</summary>
    public const int IssuedAtFieldNumber = 5;
    /// <summary>
    /// Unlike the string and byte fields, this one has presence: null means absent, and a Timestamp
    /// of zero seconds and zero nanos is still written because only the null check gates it.
    /// </summary>
    private global::Google.Protobuf.WellKnownTypes.Timestamp issuedAt_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Google.Protobuf.WellKnownTypes.Timestamp IssuedAt {
      get { return issuedAt_; }
      set {
        // No null check here, because assigning null is how a caller removes the timestamp from
        // the message.
        issuedAt_ = value;
      }
    }

    /// <summary>Field number for the "expires_at" field.</summary>
    public const int ExpiresAtFieldNumber = 6;
    private global::Google.Protobuf.WellKnownTypes.Timestamp expiresAt_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Google.Protobuf.WellKnownTypes.Timestamp ExpiresAt {
      get { return expiresAt_; }
      set {
        expiresAt_ = value;
      }
    }

    /// <summary>Field number for the "controller_signature" field.</summary>
    public const int ControllerSignatureFieldNumber = 7;
    /// <summary>
    /// None of the members in this class compare the signature with SignedPayload or either public
    /// key; they only store and transport the bytes.
    /// </summary>
    private pb::ByteString controllerSignature_ = pb::ByteString.Empty;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public pb::ByteString ControllerSignature {
      get { return controllerSignature_; }
      set {
        controllerSignature_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "controller_public_key" field.</summary>
    public const int ControllerPublicKeyFieldNumber = 8;
    private pb::ByteString controllerPublicKey_ = pb::ByteString.Empty;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public pb::ByteString ControllerPublicKey {
      get { return controllerPublicKey_; }
      set {
        controllerPublicKey_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "signed_payload" field.</summary>
    public const int SignedPayloadFieldNumber = 9;
    private string signedPayload_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string SignedPayload {
      get { return signedPayload_; }
      set {
        signedPayload_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "member_node_public_key" field.</summary>
    public const int MemberNodePublicKeyFieldNumber = 10;
    private pb::ByteString memberNodePublicKey_ = pb::ByteString.Empty;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public pb::ByteString MemberNodePublicKey {
      get { return memberNodePublicKey_; }
      set {
        memberNodePublicKey_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "relay_host" field.</summary>
    public const int RelayHostFieldNumber = 11;
    private string relayHost_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string RelayHost {
      get { return relayHost_; }
      set {
        relayHost_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "network_name" field.</summary>
    public const int NetworkNameFieldNumber = 13;
    private string networkName_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string NetworkName {
      get { return networkName_; }
      set {
        networkName_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "available_relays" field.</summary>
    public const int AvailableRelaysFieldNumber = 14;
    /// <summary>
    /// 114 is the full tag, field 14 shifted left three bits plus wire type 2 (14 * 8 + 2), and it
    /// must equal the case label the reader uses for this field.
    /// </summary>
    private static readonly pb::FieldCodec<global::ControlPlane.Contracts.V1.RelayInfo> _repeated_availableRelays_codec
        = pb::FieldCodec.ForMessage(114, global::ControlPlane.Contracts.V1.RelayInfo.Parser);
    /// <summary>
    /// Readonly and without a setter, so callers change the list in place; the same instance lives
    /// for the whole life of the message.
    /// </summary>
    private readonly pbc::RepeatedField<global::ControlPlane.Contracts.V1.RelayInfo> availableRelays_ = new pbc::RepeatedField<global::ControlPlane.Contracts.V1.RelayInfo>();
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public pbc::RepeatedField<global::ControlPlane.Contracts.V1.RelayInfo> AvailableRelays {
      get { return availableRelays_; }
    }

    /// <summary>Field number for the "relay_host_dns_name" field.</summary>
    public const int RelayHostDnsNameFieldNumber = 15;
    private string relayHostDnsName_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string RelayHostDnsName {
      get { return relayHostDnsName_; }
      set {
        relayHostDnsName_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      // A non-MembershipCertificate argument becomes null through the as cast and so compares
      // unequal.
      return Equals(other as MembershipCertificate);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(MembershipCertificate other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // String comparisons are ordinal by value, and because setters forbid null these properties
      // never need a null guard.
      if (ClientId != other.ClientId) return false;
      if (NetworkId != other.NetworkId) return false;
      if (AssignedIp != other.AssignedIp) return false;
      if (SubnetIp != other.SubnetIp) return false;
      // object.Equals handles null on either side, so two absent timestamps are equal while absent
      // versus zero-valued is not.
      if (!object.Equals(IssuedAt, other.IssuedAt)) return false;
      if (!object.Equals(ExpiresAt, other.ExpiresAt)) return false;
      // ByteString overloads the equality operator to compare contents byte by byte, not
      // references.
      if (ControllerSignature != other.ControllerSignature) return false;
      if (ControllerPublicKey != other.ControllerPublicKey) return false;
      if (SignedPayload != other.SignedPayload) return false;
      if (MemberNodePublicKey != other.MemberNodePublicKey) return false;
      if (RelayHost != other.RelayHost) return false;
      if (NetworkName != other.NetworkName) return false;
      // List equality is element-wise and order-sensitive, so the same relays in a different order
      // make the messages unequal.
      if(!availableRelays_.Equals(other.availableRelays_)) return false;
      if (RelayHostDnsName != other.RelayHostDnsName) return false;
      // Unknown fields take part in equality, so two messages that differ only in fields this
      // class cannot read are still unequal.
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      // Each non-empty field is XORed into a seed of 1; skipping empty values keeps the hash
      // consistent with Equals, where an empty value always equals another empty value.
      int hash = 1;
      if (ClientId.Length != 0) hash ^= ClientId.GetHashCode();
      if (NetworkId.Length != 0) hash ^= NetworkId.GetHashCode();
      if (AssignedIp.Length != 0) hash ^= AssignedIp.GetHashCode();
      if (SubnetIp.Length != 0) hash ^= SubnetIp.GetHashCode();
      if (issuedAt_ != null) hash ^= IssuedAt.GetHashCode();
      if (expiresAt_ != null) hash ^= ExpiresAt.GetHashCode();
      if (ControllerSignature.Length != 0) hash ^= ControllerSignature.GetHashCode();
      if (ControllerPublicKey.Length != 0) hash ^= ControllerPublicKey.GetHashCode();
      if (SignedPayload.Length != 0) hash ^= SignedPayload.GetHashCode();
      if (MemberNodePublicKey.Length != 0) hash ^= MemberNodePublicKey.GetHashCode();
      if (RelayHost.Length != 0) hash ^= RelayHost.GetHashCode();
      if (NetworkName.Length != 0) hash ^= NetworkName.GetHashCode();
      // The list hash is mixed in every time, because an empty list contributes a fixed value
      // anyway.
      hash ^= availableRelays_.GetHashCode();
      if (RelayHostDnsName.Length != 0) hash ^= RelayHostDnsName.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      // Produces JSON text for logging and debugging; byte fields show up in JSON's base64 form.
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      // Hands the stream to the buffer-based writer, which ends up calling InternalWriteTo.
      output.WriteRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Tag 10 is field 1 with wire type 2; each tag here follows field * 8 + 2, for example field
      // 13 gives 106. Fields are written in ascending field-number order.
      if (ClientId.Length != 0) {
        output.WriteRawTag(10);
        output.WriteString(ClientId);
      }
      if (NetworkId.Length != 0) {
        output.WriteRawTag(18);
        output.WriteString(NetworkId);
      }
      if (AssignedIp.Length != 0) {
        output.WriteRawTag(26);
        output.WriteString(AssignedIp);
      }
      if (SubnetIp.Length != 0) {
        output.WriteRawTag(34);
        output.WriteString(SubnetIp);
      }
      // Timestamps are written as nested messages: the tag, then a length, then the Timestamp's
      // own fields.
      if (issuedAt_ != null) {
        output.WriteRawTag(42);
        output.WriteMessage(IssuedAt);
      }
      if (expiresAt_ != null) {
        output.WriteRawTag(50);
        output.WriteMessage(ExpiresAt);
      }
      if (ControllerSignature.Length != 0) {
        output.WriteRawTag(58);
        output.WriteBytes(ControllerSignature);
      }
      if (ControllerPublicKey.Length != 0) {
        output.WriteRawTag(66);
        output.WriteBytes(ControllerPublicKey);
      }
      if (SignedPayload.Length != 0) {
        output.WriteRawTag(74);
        output.WriteString(SignedPayload);
      }
      if (MemberNodePublicKey.Length != 0) {
        output.WriteRawTag(82);
        output.WriteBytes(MemberNodePublicKey);
      }
      if (RelayHost.Length != 0) {
        output.WriteRawTag(90);
        output.WriteString(RelayHost);
      }
      if (NetworkName.Length != 0) {
        output.WriteRawTag(106);
        output.WriteString(NetworkName);
      }
      // Writes one tag 114 and a length-prefixed RelayInfo per element; an empty list writes
      // nothing.
      availableRelays_.WriteTo(ref output, _repeated_availableRelays_codec);
      if (RelayHostDnsName.Length != 0) {
        output.WriteRawTag(122);
        output.WriteString(RelayHostDnsName);
      }
      // Unknown fields go last, after every known field.
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      // Every tag used here is below 128, so each fits in a single varint byte; that is the
      // leading 1 in each term. For example, ClientId "abc" costs 1 tag byte, 1 length byte and 3
      // data bytes, giving 5.
      int size = 0;
      if (ClientId.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(ClientId);
      }
      if (NetworkId.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(NetworkId);
      }
      if (AssignedIp.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(AssignedIp);
      }
      if (SubnetIp.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(SubnetIp);
      }
      if (issuedAt_ != null) {
        // A Timestamp with Seconds 100 and Nanos 0 encodes as 2 bytes (tag 8, value 100), so
        // ComputeMessageSize gives 3 with its length prefix, and 4 with the outer tag.
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(IssuedAt);
      }
      if (expiresAt_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(ExpiresAt);
      }
      if (ControllerSignature.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeBytesSize(ControllerSignature);
      }
      if (ControllerPublicKey.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeBytesSize(ControllerPublicKey);
      }
      if (SignedPayload.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(SignedPayload);
      }
      if (MemberNodePublicKey.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeBytesSize(MemberNodePublicKey);
      }
      if (RelayHost.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(RelayHost);
      }
      if (NetworkName.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(NetworkName);
      }
      // The codec adds each element's tag, length prefix and body, so the list needs no separate
      // leading 1.
      size += availableRelays_.CalculateSize(_repeated_availableRelays_codec);
      if (RelayHostDnsName.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(RelayHostDnsName);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(MembershipCertificate other) {
      // Merging from null does nothing instead of throwing.
      if (other == null) {
        return;
      }
      // Only non-empty values overwrite, so merging can never clear a field back to empty; to
      // clear one, assign "" directly.
      if (other.ClientId.Length != 0) {
        ClientId = other.ClientId;
      }
      if (other.NetworkId.Length != 0) {
        NetworkId = other.NetworkId;
      }
      if (other.AssignedIp.Length != 0) {
        AssignedIp = other.AssignedIp;
      }
      if (other.SubnetIp.Length != 0) {
        SubnetIp = other.SubnetIp;
      }
      // Timestamps merge field by field instead of being replaced, and the source instance is not
      // stored, so later changes to other cannot reach this message.
      if (other.issuedAt_ != null) {
        if (issuedAt_ == null) {
          IssuedAt = new global::Google.Protobuf.WellKnownTypes.Timestamp();
        }
        // If this message already has a time set, Timestamp.MergeFrom overwrites only the parts
        // that are non-zero in other.
        IssuedAt.MergeFrom(other.IssuedAt);
      }
      if (other.expiresAt_ != null) {
        if (expiresAt_ == null) {
          ExpiresAt = new global::Google.Protobuf.WellKnownTypes.Timestamp();
        }
        ExpiresAt.MergeFrom(other.ExpiresAt);
      }
      if (other.ControllerSignature.Length != 0) {
        ControllerSignature = other.ControllerSignature;
      }
      if (other.ControllerPublicKey.Length != 0) {
        ControllerPublicKey = other.ControllerPublicKey;
      }
      if (other.SignedPayload.Length != 0) {
        SignedPayload = other.SignedPayload;
      }
      if (other.MemberNodePublicKey.Length != 0) {
        MemberNodePublicKey = other.MemberNodePublicKey;
      }
      if (other.RelayHost.Length != 0) {
        RelayHost = other.RelayHost;
      }
      if (other.NetworkName.Length != 0) {
        NetworkName = other.NetworkName;
      }
      // Relays are appended, not replaced, so merging the same source twice leaves duplicate
      // entries in the list.
      availableRelays_.Add(other.availableRelays_);
      if (other.RelayHostDnsName.Length != 0) {
        RelayHostDnsName = other.RelayHostDnsName;
      }
      // Unknown fields from both sides are combined, and the result is still null when neither
      // side had any.
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      // Parsing merges into the existing state, so calling this on a populated instance keeps
      // every field the input leaves out.
      input.ReadRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // ReadTag returns 0 at the end of the input, which ends the loop.
      while ((tag = input.ReadTag()) != 0) {
      // Wire type 4 is an end-group marker; returning here hands control back to a reader that is
      // parsing this message as a group.
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch(tag) {
          default:
            // Any tag with no case, including a known field number sent with an unexpected wire
            // type, is kept as raw unknown data instead of raising an error.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          // A string field that appears more than once keeps the last value read, and an empty
          // string read here still overwrites.
          case 10: {
            ClientId = input.ReadString();
            break;
          }
          case 18: {
            NetworkId = input.ReadString();
            break;
          }
          case 26: {
            AssignedIp = input.ReadString();
            break;
          }
          case 34: {
            SubnetIp = input.ReadString();
            break;
          }
          // A repeated timestamp tag merges into the Timestamp already read, instead of starting a
          // new one.
          case 42: {
            if (issuedAt_ == null) {
              IssuedAt = new global::Google.Protobuf.WellKnownTypes.Timestamp();
            }
            input.ReadMessage(IssuedAt);
            break;
          }
          case 50: {
            if (expiresAt_ == null) {
              ExpiresAt = new global::Google.Protobuf.WellKnownTypes.Timestamp();
            }
            input.ReadMessage(ExpiresAt);
            break;
          }
          case 58: {
            ControllerSignature = input.ReadBytes();
            break;
          }
          case 66: {
            ControllerPublicKey = input.ReadBytes();
            break;
          }
          case 74: {
            SignedPayload = input.ReadString();
            break;
          }
          case 82: {
            MemberNodePublicKey = input.ReadBytes();
            break;
          }
          case 90: {
            RelayHost = input.ReadString();
            break;
          }
          case 106: {
            NetworkName = input.ReadString();
            break;
          }
          case 114: {
            // AddEntriesFrom appends to the existing list, so parsing into a populated instance
            // adds relays after the ones already there.
            availableRelays_.AddEntriesFrom(ref input, _repeated_availableRelays_codec);
            break;
          }
          case 122: {
            RelayHostDnsName = input.ReadString();
            break;
          }
        }
      }
    }

  }

  #endregion
}
