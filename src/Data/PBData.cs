#pragma warning disable CS1591, CS0612, CS3021
namespace BRIVONOR.Toolchain.Extension.Services.Wasm.Data
{
  /// <summary>
  /// Carries only the name of the serial port to open. IsRequired makes protobuf-net write tag 1
  /// even when the property holds its default value.
  /// </summary>
  [global::ProtoBuf.ProtoContract()]
  public class OpenComPortS : global::ProtoBuf.IExtensible
  {
    private string _portName;
    [global::ProtoBuf.ProtoMember(1, IsRequired = true)]
    public string portName
    {
      get => _portName;
      set => _portName = value;
    }

    /// <summary>
    /// Holds any fields read from the wire that this contract does not declare, so protobuf-net can
    /// write them back unchanged. GetExtensionObject creates the slot lazily, and only when
    /// createIfMissing is true.
    /// </summary>
    private global::ProtoBuf.IExtension __pbn__extensionData;
        global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
            => global::ProtoBuf.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
  }

  /// <summary>
  /// Same single-field layout as OpenComPortS, naming the port to close.
  /// </summary>
  [global::ProtoBuf.ProtoContract()]
  public class CloseComPortS : global::ProtoBuf.IExtensible
  {
    private string _portName;
    [global::ProtoBuf.ProtoMember(1, IsRequired = true)]
    public string portName
    {
      get => _portName;
      set => _portName = value;
    }

    private global::ProtoBuf.IExtension __pbn__extensionData;
        global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
            => global::ProtoBuf.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
  }

  /// <summary>
  /// Paged search request; ParseFunctionList copies all three fields out of the decoded message.
  /// </summary>
  [global::ProtoBuf.ProtoContract()]
  public class GetFunctionListS : global::ProtoBuf.IExtensible
  {
    /// <summary>
    /// Page size. PackGetFunctionListR echoes it, together with pageNumber and searchText,
    /// unchanged into GetFunctionListR.
    /// </summary>
    private int _eachCount;
    [global::ProtoBuf.ProtoMember(1, IsRequired = true)]
    public int eachCount
    {
      get => _eachCount;
      set => _eachCount = value;
    }

    private int _pageNumber;
    [global::ProtoBuf.ProtoMember(2, IsRequired = true)]
    public int pageNumber
    {
      get => _pageNumber;
      set => _pageNumber = value;
    }

    private string _searchText;
    [global::ProtoBuf.ProtoMember(3, IsRequired = true)]
    public string searchText
    {
      get => _searchText;
      set => _searchText = value;
    }

    private global::ProtoBuf.IExtension __pbn__extensionData;
        global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
            => global::ProtoBuf.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
  }

  /// <summary>
  /// Reply to a function search. Tags 1 to 3 repeat the request's fields under the same numbers,
  /// and tags 4 to 7 add the totals and the page of results.
  /// </summary>
  [global::ProtoBuf.ProtoContract()]
  public class GetFunctionListR : global::ProtoBuf.IExtensible
  {
    private int _eachCount;
    [global::ProtoBuf.ProtoMember(1, IsRequired = true)]
    public int eachCount
    {
      get => _eachCount;
      set => _eachCount = value;
    }

    private int _pageNumber;
    [global::ProtoBuf.ProtoMember(2, IsRequired = true)]
    public int pageNumber
    {
      get => _pageNumber;
      set => _pageNumber = value;
    }

    private string _searchText;
    [global::ProtoBuf.ProtoMember(3, IsRequired = true)]
    public string searchText
    {
      get => _searchText;
      set => _searchText = value;
    }

    /// <summary>
    /// totalCount, totalPage and backCount are taken as given from the caller of
    /// PackGetFunctionListR; nothing here derives them from Functions.
    /// </summary>
    private int _totalCount;
    [global::ProtoBuf.ProtoMember(4, IsRequired = true)]
    public int totalCount
    {
      get => _totalCount;
      set => _totalCount = value;
    }

    private int _totalPage;
    [global::ProtoBuf.ProtoMember(5, IsRequired = true)]
    public int totalPage
    {
      get => _totalPage;
      set => _totalPage = value;
    }

    private int _backCount;
    [global::ProtoBuf.ProtoMember(6, IsRequired = true)]
    public int backCount
    {
      get => _backCount;
      set => _backCount = value;
    }

    /// <summary>
    /// The list has no setter: on decoding, protobuf-net adds entries to this existing instance,
    /// and PackGetFunctionListR fills it with AddRange. An empty list writes no tag 7 entries.
    /// </summary>
    private readonly global::System.Collections.Generic.List<FunctionIndex> _functions = new global::System.Collections.Generic.List<FunctionIndex>();
    /// <summary>
    /// The Name argument only labels the field in a generated schema; on the wire the field is
    /// identified by tag 7 alone.
    /// </summary>
    [global::ProtoBuf.ProtoMember(7, Name=@"functions")]
    public global::System.Collections.Generic.List<FunctionIndex> Functions => _functions;

    private global::ProtoBuf.IExtension __pbn__extensionData;
        global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
            => global::ProtoBuf.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
  }

  /// <summary>
  /// One search hit, pairing a numeric index with a function name.
  /// </summary>
  [global::ProtoBuf.ProtoContract()]
  public class FunctionIndex : global::ProtoBuf.IExtensible
  {
    private int _index;
    /// <summary>
    /// The property is spelled Index but the contract name is index; only tag 1 matters when
    /// encoding.
    /// </summary>
    [global::ProtoBuf.ProtoMember(1, Name=@"index", IsRequired = true)]
    public int Index
    {
      get => _index;
      set => _index = value;
    }

    private string _functionName;
    [global::ProtoBuf.ProtoMember(2, IsRequired = true)]
    public string functionName
    {
      get => _functionName;
      set => _functionName = value;
    }

    private global::ProtoBuf.IExtension __pbn__extensionData;
        global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
            => global::ProtoBuf.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
  }

  /// <summary>
  /// Port list reply built by PackGetComListR, which sets Count to the number of entries it adds to
  /// Items.
  /// </summary>
  [global::ProtoBuf.ProtoContract()]
  public class GetComListR : global::ProtoBuf.IExtensible
  {
    private int _count;
    [global::ProtoBuf.ProtoMember(1, Name=@"count", IsRequired = true)]
    public int Count
    {
      get => _count;
      set => _count = value;
    }

    /// <summary>
    /// Repeated string field with no setter, filled in place both by the packer and by protobuf-net
    /// on decoding.
    /// </summary>
    private readonly global::System.Collections.Generic.List<string> _items = new global::System.Collections.Generic.List<string>();
    [global::ProtoBuf.ProtoMember(2, Name=@"items")]
    public global::System.Collections.Generic.List<string> Items => _items;

    private global::ProtoBuf.IExtension __pbn__extensionData;
        global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
            => global::ProtoBuf.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
  }

  /// <summary>
  /// Request carrying a file path together with that file's text content, both marked as required
  /// fields.
  /// </summary>
  [global::ProtoBuf.ProtoContract()]
  public class CompileFileS : global::ProtoBuf.IExtensible
  {
    private string _filePath;
    [global::ProtoBuf.ProtoMember(1, IsRequired = true)]
    public string filePath
    {
      get => _filePath;
      set => _filePath = value;
    }

    private string _fileContent;
    [global::ProtoBuf.ProtoMember(2, IsRequired = true)]
    public string fileContent
    {
      get => _fileContent;
      set => _fileContent = value;
    }

    private global::ProtoBuf.IExtension __pbn__extensionData;
        global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
            => global::ProtoBuf.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
  }

  /// <summary>
  /// Reply whose only field is the script name passed to PackCompileFileR.
  /// </summary>
  [global::ProtoBuf.ProtoContract()]
  public class CompileFileR : global::ProtoBuf.IExtensible
  {
    private string _scriptName;
    [global::ProtoBuf.ProtoMember(1, IsRequired = true)]
    public string scriptName
    {
      get => _scriptName;
      set => _scriptName = value;
    }

    private global::ProtoBuf.IExtension __pbn__extensionData;
        global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
            => global::ProtoBuf.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
  }

  /// <summary>
  /// Same shape as GetComListR: a count followed by repeated string items.
  /// </summary>
  [global::ProtoBuf.ProtoContract()]
  public class GetScriptsListR : global::ProtoBuf.IExtensible
  {
    private int _count;
    [global::ProtoBuf.ProtoMember(1, Name=@"count", IsRequired = true)]
    public int Count
    {
      get => _count;
      set => _count = value;
    }

    private readonly global::System.Collections.Generic.List<string> _items = new global::System.Collections.Generic.List<string>();
    [global::ProtoBuf.ProtoMember(2, Name=@"items")]
    public global::System.Collections.Generic.List<string> Items => _items;

    private global::ProtoBuf.IExtension __pbn__extensionData;
        global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
            => global::ProtoBuf.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
  }

  /// <summary>
  /// Add request as the UI sends it: a script name and a local path to a wasm file.
  /// PackAddScriptDeviceS reads that path and turns it into AddScriptDeviceS.
  /// </summary>
  [global::ProtoBuf.ProtoContract()]
  public class AddScriptS : global::ProtoBuf.IExtensible
  {
    private string _scriptName;
    [global::ProtoBuf.ProtoMember(1, IsRequired = true)]
    public string scriptName
    {
      get => _scriptName;
      set => _scriptName = value;
    }

    private string _wasmPath;
    [global::ProtoBuf.ProtoMember(2, IsRequired = true)]
    public string wasmPath
    {
      get => _wasmPath;
      set => _wasmPath = value;
    }

    private global::ProtoBuf.IExtension __pbn__extensionData;
        global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
            => global::ProtoBuf.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
  }

  /// <summary>
  /// Form of AddScriptS sent on to the device. The path is replaced by the file's raw bytes, and
  /// scriptName holds the file name taken from the path.
  /// </summary>
  [global::ProtoBuf.ProtoContract()]
  public class AddScriptDeviceS : global::ProtoBuf.IExtensible
  {
    private string _scriptName;
    [global::ProtoBuf.ProtoMember(1, IsRequired = true)]
    public string scriptName
    {
      get => _scriptName;
      set => _scriptName = value;
    }

    /// <summary>
    /// Encoded as a protobuf bytes field, so the whole file is held in memory and carried in one
    /// message.
    /// </summary>
    private byte[] _fileData;
    [global::ProtoBuf.ProtoMember(2, IsRequired = true)]
    public byte[] fileData
    {
      get => _fileData;
      set => _fileData = value;
    }

    private global::ProtoBuf.IExtension __pbn__extensionData;
        global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
            => global::ProtoBuf.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
  }

  /// <summary>
  /// Names the script to run; ParseRunScript extracts it.
  /// </summary>
  [global::ProtoBuf.ProtoContract()]
  public class RunScriptS : global::ProtoBuf.IExtensible
  {
    private string _scriptName;
    [global::ProtoBuf.ProtoMember(1, IsRequired = true)]
    public string scriptName
    {
      get => _scriptName;
      set => _scriptName = value;
    }

    private global::ProtoBuf.IExtension __pbn__extensionData;
        global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
            => global::ProtoBuf.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
  }

  /// <summary>
  /// Terminal input text, read by ParseTerminalCodeStr.
  /// </summary>
  [global::ProtoBuf.ProtoContract()]
  public class TerminalInputS : global::ProtoBuf.IExtensible
  {
    private string _terminalCode;
    [global::ProtoBuf.ProtoMember(1, IsRequired = true)]
    public string terminalCode
    {
      get => _terminalCode;
      set => _terminalCode = value;
    }

    private global::ProtoBuf.IExtension __pbn__extensionData;
        global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
            => global::ProtoBuf.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
  }

  /// <summary>
  /// Port status notification built by PackComPortStatusR.
  /// </summary>
  [global::ProtoBuf.ProtoContract()]
  public class ComPortStatusR : global::ProtoBuf.IExtensible
  {
    private string _portName;
    [global::ProtoBuf.ProtoMember(1, IsRequired = true)]
    public string portName
    {
      get => _portName;
      set => _portName = value;
    }

    /// <summary>
    /// Sent as a plain int. ComPortStatusType names the values 0 and 1, but nothing here rejects
    /// any other value.
    /// </summary>
    private int _portStatus;
    [global::ProtoBuf.ProtoMember(2, IsRequired = true)]
    public int portStatus
    {
      get => _portStatus;
      set => _portStatus = value;
    }

    private global::ProtoBuf.IExtension __pbn__extensionData;
        global::ProtoBuf.IExtension global::ProtoBuf.IExtensible.GetExtensionObject(bool createIfMissing)
            => global::ProtoBuf.Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
  }

  /// <summary>
  /// Function codes. WasmService.Request casts the UI's functionId to this type, and ParseHeadBody
  /// reads a frame's first byte as one. The numbers are fixed wire values, not declaration order,
  /// so a new member needs a number not already in use.
  /// </summary>
  [global::ProtoBuf.ProtoContract()]
  public enum MessageType
  {
        OpenComPort = 1,
        CloseComPort = 2,
        GetComList = 7,
        GetFunctionList = 6,
        CompileFile = 13,
        GetScriptsList = 3,
        AddScript = 4,
        RunScript = 5,
        TerminalInput = 14,
        /// <summary>
        /// DebugInfoData and NormalInfoData have no case in WasmService.Request, so a request
        /// carrying either one gets the unsupported-function error reply.
        /// </summary>
        DebugInfoData = 8,
        NormalInfoData = 9,
        ComPortStatus = 15,
  }

  /// <summary>
  /// The portStatus carried in ComPortStatusR.
  /// </summary>
  [global::ProtoBuf.ProtoContract()]
  public enum ComPortStatusType
  {
        DISCONNECTED = 0,
        RECONNECTED = 1,
  }

}

#pragma warning restore CS1591, CS0612, CS3021
