/*
 * Runs one scan over a native context and turns what happens during it into a tree of nodes.
 * Initialize creates the context, and ScanTree resets the tree, links the root node to the null
 * context (key 0) and calls ProcessScanContext, which prepares the scan through Args, sets the
 * object name, lets ConfigProps adjust IO properties and then processes the context. ScanCallback
 * turns each event code and its properties into log lines and nodes, keeping a stack of nodes per
 * context in ContextNodes: OBJECT_BEGIN and ARCHIVE_FOUND push, OBJECT_DONE and
 * OBJECT_ARCHIVE_DONE pop, and info and detection events attach to the top node found by GetNode.
 * Dispose destroys the native context.
 */
using SDKScan.Core.SdkTypes;
using static SDKScan.Core.Tree.ScanNode;
namespace SDKScan.Core.Scan{
using SdkTypes = SDKScan.Core.SdkTypes;
using Tree= SDKScan.Core.Tree;

public class RunningScan : SdkRunningScan
{
    private const int KLAV_CONTEXT_SLOT_DEBUG_FLAGS   = 50;
    private const int KLAV_CONTEXT_OBJECT_PATH        = 50;

    internal const int KLAV_DEBUG_F_VHS_STATS       = 0x00000800;
    internal const int KLAV_DEBUG_F_EVT_SCAN        = 0x00000010;
	
    private const uint KAV_SCAN_ALL               = 2;
    /// <summary>
    /// Each sum 1+2+...+128 equals 0xFF, setting all eight low flag bits; these and KAV_SCAN_ALL
    /// are only used by SL_GetScanParams.
    /// </summary>
    private const uint KAV_DETECT_ALL             = (1+2+4+8+16+32+64+128);
    private const uint KAV_OBJECT_ALL             = (1+2+4+8+16+32+64+128);
    private const uint KAV_PACKER_ALL             = (1+2+4+8+16+32+64+128);
    /// <summary>
    /// A debug event code cast to a callback code so the switch in ScanCallback can match it and do
    /// nothing.
    /// </summary>
    private const KAV_CB_CODE KAV_CB_IGNORED      = (KAV_CB_CODE)KAV_DBG_CODE.DEBUG_EVENT;
    public readonly ScanArgs Args;
    /// <summary>
    /// Guards Dispose so the native context is destroyed at most once.
    /// </summary>
    private bool disposedValue;
    /// <summary>
    /// Null until Initialize succeeds and again after Dispose destroys it.
    /// </summary>
    private unsafe kav_context *ScanCtx;
    /// <summary>
    /// Taken from Args, so cancelling the caller's token makes the next ScanCallback return
    /// KAV_ECANCEL.
    /// </summary>
    public override CancellationToken Token
    {
        get { return Args.Token; }
    }
    public SdkScanner Scanner
    {
        // The `as` cast yields null when the base scanner is not an SdkScanner.
        get { return base.Scanner as SdkScanner; }
    }
    public override unsafe kav_context *Ctx
    {get{ return ScanCtx; }}
    /// <summary>
    /// Must run before ScanTree, since ProcessScanContext hands Ctx to every native call; on
    /// failure it throws with the hex error and ScanCtx keeps its old value.
    /// </summary>
    public override unsafe void Initialize()
    {
        kav_context* ctx = null;
        var er = Scanner.CreateContext(&ctx);
        if(er != KLAV_ERR.KAV_OK)
            throw new Exception("Unable to create scan context: "+ er.ToString("x"));
        ScanCtx = ctx;
    }
    /// <summary>
    /// True when level is at or above the scanner's LogLevel; callers test it first so log strings
    /// are only built when they will be written.
    /// </summary>
    private bool IfLog(TRACE_LEVEL level)
    {
        return level >= Scanner.LogLevel;
    }
    private void Log(TRACE_LEVEL level, string text)
    {
        Scanner.Log(level, text, null);
    }
    /// <summary>
    /// Replaced by a fresh tree on every ScanTree call.
    /// </summary>
    private Tree.ScanTree Nodes = null;
    /// <summary>
    /// Keys are native context addresses; the top of each stack is the node that new children of
    /// that context attach to, and key 0 holds the root.
    /// </summary>
    private readonly Dictionary<ulong, Stack<Tree.ScanNode>> ContextNodes = new();
    public RunningScan(SdkScanner scanner, ScanArgs args):base(scanner)
    {
        Args = args ?? throw new ArgumentNullException("args","Scan args cannot be null");
    }
    /// <summary>
    /// Hook for every node created in ScanCallback; an override that skips the base call leaves
    /// Nodes.Add undone for that node.
    /// </summary>
    protected virtual void NodeAdded(Tree.ScanNode node)
    {
        Nodes.Add(node);
    }
    public void AddNode(Tree.ScanNode node)
    =>  NodeAdded(node);
    /// <summary>
    /// Cancellation is checked before anything else; apart from that case, ret is never changed, so
    /// every event code returns KAV_OK, and a missing reference node throws instead of returning an
    /// error.
    /// </summary>
    public override unsafe KLAV_ERR ScanCallback( SdkTypes.pkav_context pctx,KAV_CB_CODE cbCode, PKLAV_Properties par)
    {
        if(Token.IsCancellationRequested)
            return KLAV_ERR.KAV_ECANCEL;
        Tree.ScanNode node;
        var props = par.props;
        var ctx = pctx.ctx;
        var ret = KLAV_ERR.KAV_OK;
        // The klav context is the key for the per-context stacks, both for lookups and for LinkCtx
        // and UnlinkCtx.
        var klavCtx = Scanner.GetKlavContext(ctx);
        switch(cbCode)
        {
            case KAV_CB_CODE.INFO_EVENT:
            {   
                var category = Scanner.GetPropertyStr(props, KLAV_PROPS.INFO_CATEGORY);
                var type = Scanner.GetPropertyStr(props, KLAV_PROPS.INFO_TYPE);
                var value = Scanner.GetPropertyStr(props, KLAV_PROPS.INFO_MESSAGE);
                var text = Scanner.GetPropertyStr(props, KLAV_PROPS.INFO_TEXT);
                if(IfLog(TRACE_LEVEL.INFO))
                    Log(TRACE_LEVEL.INFO,"info "+string.Join(" ", new string[]{category,type, value }));
                // Info attaches to the current node of this context, or to the root when the
                // context has no stack.
                var parentNode = GetNode(klavCtx)
                ?? throw new NullReferenceException("Could not get reference node for ctx");
                node = new Tree.InfoNode(parentNode);
                parentNode.AddChild(node);
                node.AddAttr("category",category);
                node.AddAttr("type",type);
                node.AddAttr("value",value);
                if(!String.IsNullOrEmpty(text))
                    node.AddAttr("text",text);
                NodeAdded(node);
            }
            break;
            case KAV_CB_CODE.DB_LOAD_PROGRESS:
               
                if(IfLog(TRACE_LEVEL.INFO))
                    Log(TRACE_LEVEL.INFO,
                    $"load progress: {Scanner.GetPropertyStr(props, KLAV_PROPS.DB_LOAD_MSG)} "+
                    $"[{Scanner.GetPropertyStr(props, KLAV_PROPS.DB_LOAD_FILE)}]");
                
            break;
            case KAV_CB_CODE.OBJECT_BEGIN:
            {   
                    var path = Scanner.GetPropertyStr(props, KLAV_PROPS.OBJECT_PATH);
                    // The new object hangs under the parent context's current node but is linked
                    // under its own context, so events from nested objects nest beneath it.
                    var parentCtx = (KLAV_Context*) Scanner.GetPropertyPtr(props, KLAV_PROPS.PARENT_CONTEXT);
                    if(IfLog(TRACE_LEVEL.INFO))
                        Log(TRACE_LEVEL.INFO, "["+path+"] begin");
                    // A failed size query is only logged; the node is still created and still gets
                    // a size attribute from whatever size holds.
                    var sizeErr = Scanner.GetObjectSize(ctx, out ulong size);
                    if(KLAV_ERR.KAV_OK != sizeErr)
                        if(IfLog(TRACE_LEVEL.WARNING))
                            Log(TRACE_LEVEL.WARNING, $"[{path}] cannot get object size: {sizeErr}");
                    var refNode = GetNode(parentCtx)
                    ?? throw new NullReferenceException("Could not get reference node for ctx");
                    node = new Tree.ObjectNode(refNode);
                    // The pushed node stays current for this context until OBJECT_DONE pops it.
                    LinkCtx(node, klavCtx);
                    refNode.AddChild(node);
                    node.AddAttr("name", path);
                    node.AddAttr("size", (long)size);
                    var transformer_name = Scanner.GetPropertyStr(props, KLAV_PROPS.TRANSFORMER_NAME);
                    if(transformer_name != null && transformer_name != "")
                    {
                        node.AddAttr("packer_name", transformer_name);
                    }

                    NodeAdded(node);
            }
            break;
            case KAV_CB_CODE.OBJECT_DONE:
            
                if(IfLog(TRACE_LEVEL.INFO))
                    Log(TRACE_LEVEL.INFO,"["+Scanner.GetPropertyStr(props, KLAV_PROPS.OBJECT_PATH)+"] done");
                // Pops the node pushed by the matching OBJECT_BEGIN; a context with no stack is
                // ignored.
                UnlinkCtx(klavCtx);
            break;
            case KAV_CB_CODE.OBJECT_DETECT:
            {
                // SURE and HEURISTIC both map to "detected", and any value outside the listed
                // cases gives an empty level.
                var confidence =  Scanner.GetPropertyInt(props, KLAV_PROPS.VERDICT_CONFIDENCE);
                string level ;
                switch((Confidence) confidence)
                {
                    case Confidence.PARTIAL:
                        level = "warning";
                        break;
                    case Confidence.SURE:
                    case Confidence.HEURISTIC:
                        level = "detected";
                        break;
                    case Confidence.PROBABLE:
                        level = "suspicion";
                        break;
                    case Confidence.SILENT:
                        level = "silent";
                        break;
                    default:
                        level = "";
                        break;

                }
                var name = Scanner.GetPropertyStr(props, KLAV_PROPS.VERDICT_NAME);
                // The path here comes from the context's object name, not from the OBJECT_PATH
                // property used by other events.
                var path = Scanner.GetObjectName(ctx);
                if(IfLog(TRACE_LEVEL.INFO))
                    Log(TRACE_LEVEL.INFO,$"[{path}] {level}: {name}");

                var record_id = Scanner.GetPropertyInt(props, KLAV_PROPS.VERDICT_RECORD_ID);
                var refNode = GetNode(klavCtx)
                ?? throw new NullReferenceException("Could not get reference node for ctx");
                node = new Tree.DetectNode(refNode);
                refNode.AddChild(node);

                node.AddAttr("level",level);
                node.AddAttr("name",name);

                // A record id of 0 is treated as absent and not stored.
                if(record_id != 0)
                    node.AddAttr("record_id",record_id);

                name = Scanner.GetPropertyStr(props, KLAV_PROPS.VERDICT_ENGINE_NAME);
                if(!String.IsNullOrEmpty(name))
                    node.AddAttr("engine",name);
                var severity = Scanner.GetPropertyInt(props, KLAV_PROPS.VERDICT_DETECT_SEVERITY);
                // Negative severity is treated as absent: -1 is skipped while 0 is recorded.
                if(severity >= 0)
                    node.AddAttr("severity", severity);
                NodeAdded(node);
            }
            break;
            case KAV_CB_CODE.OBJECT_SKIPPED:
            
                if(IfLog(TRACE_LEVEL.WARNING))
                    Log(TRACE_LEVEL.WARNING,"["+Scanner.GetPropertyStr(props, KLAV_PROPS.OBJECT_PATH)+"] skipped");
            break;
            case KAV_CB_CODE.OBJECT_CORRUPTED:
            
                if(IfLog(TRACE_LEVEL.WARNING))
                    Log(TRACE_LEVEL.WARNING,"["+Scanner.GetPropertyStr(props, KLAV_PROPS.OBJECT_PATH)+"] corrupted");
            break;
            case KAV_CB_CODE.OBJECT_PROTECTED:
            
                if(IfLog(TRACE_LEVEL.WARNING))
                    Log(TRACE_LEVEL.WARNING,"["+Scanner.GetPropertyStr(props, KLAV_PROPS.OBJECT_PATH)+"] protected");
            break;
            case KAV_CB_CODE.OBJECT_PROCESSING_ERROR:
            {
                // Cast to uint to compare with KAV_ECANCEL; cancellation is logged at INFO, any
                // other code at ERROR in hex.
                var error = (uint) Scanner.GetPropertyInt(props, KLAV_PROPS.ERROR_CODE);
                if(error == ((uint)KLAV_ERR.KAV_ECANCEL))
                {
                    if(IfLog(TRACE_LEVEL.INFO))
                        Log(TRACE_LEVEL.INFO,"["+Scanner.GetPropertyStr(props, KLAV_PROPS.OBJECT_PATH)+"] processing cancelled");
                }else{
                    if(IfLog(TRACE_LEVEL.ERROR))
                        Log(TRACE_LEVEL.ERROR,"["+Scanner.GetPropertyStr(props, KLAV_PROPS.OBJECT_PATH)+"] processing error: "+error.ToString("x"));
                }
            }
            break;
            case KAV_CB_CODE.GET_PASSWORD:
                // Answers every password request with a null password string.
                Scanner.SetPropertyStr(props, KLAV_PROPS.OBJECT_PASSWORD, null);
            break;
            case KAV_CB_CODE.PACKER_FOUND:
                if(IfLog(TRACE_LEVEL.INFO))
                    Log(TRACE_LEVEL.INFO,"["+Scanner.GetPropertyStr(props, KLAV_PROPS.OBJECT_PATH)+"] packed: "+Scanner.GetPropertyStr(props, KLAV_PROPS.TRANSFORMER_NAME));
            break;
            case KAV_CB_CODE.ARCHIVE_FOUND:
                if(IfLog(TRACE_LEVEL.INFO))
                    Log(TRACE_LEVEL.INFO,"["+Scanner.GetPropertyStr(props, KLAV_PROPS.OBJECT_PATH)+"] archive: "+Scanner.GetPropertyStr(props, KLAV_PROPS.TRANSFORMER_NAME));
                {   var refNode = GetNode(klavCtx)
                            ?? throw new NullReferenceException("Could not get reference node for ctx");
                    // Linked to the same context as the object, so it is pushed above that
                    // object's node and archive members attach to it until OBJECT_ARCHIVE_DONE
                    // pops it.
                    node = new Tree.ArchiveNode(refNode);
                    LinkCtx(node, klavCtx);
                    refNode.AddChild(node);
                    var transformer_name = Scanner.GetPropertyStr(props, KLAV_PROPS.TRANSFORMER_NAME);
                    if(transformer_name != null && transformer_name != "")
                    {
                        node.AddAttr("packer_name", transformer_name);
                    }
                    NodeAdded(node);

                }
            break;
            case KAV_CB_CODE.OBJECT_ARCHIVE_OBJECT:
                if(IfLog(TRACE_LEVEL.INFO))
                    Log(TRACE_LEVEL.INFO,"["+Scanner.GetPropertyStr(props, KLAV_PROPS.OBJECT_PATH)+"] archive member: "+Scanner.GetPropertyStr(props, KLAV_PROPS.OBJECT_NAME));
            break;
            case KAV_CB_CODE.OBJECT_ARCHIVE_DONE:
            
                if(IfLog(TRACE_LEVEL.INFO))
                    Log(TRACE_LEVEL.INFO,"["+Scanner.GetObjectName(ctx)+"] archive done");
                // Pops the archive node, making the enclosing object node current again for this
                // context.
                UnlinkCtx(klavCtx);
            break;
            case KAV_CB_CODE.OBJECT_CURED:
                if(IfLog(TRACE_LEVEL.INFO))
                    Log(TRACE_LEVEL.INFO,"["+Scanner.GetPropertyStr(props, KLAV_PROPS.OBJECT_PATH)+"] cured");
            break;
            case KAV_CB_CODE.OBJECT_CURE_FAILED:
                if(IfLog(TRACE_LEVEL.INFO))
                    Log(TRACE_LEVEL.INFO,"["+Scanner.GetPropertyStr(props, KLAV_PROPS.OBJECT_PATH)+"] cure failed: "+
                    Scanner.GetPropertyInt(props, KLAV_PROPS.ERROR_CODE));
            break;
            case KAV_CB_CODE.OBJECT_DELETED:
                if(IfLog(TRACE_LEVEL.INFO))
                    Log(TRACE_LEVEL.INFO,"["+Scanner.GetPropertyStr(props, KLAV_PROPS.OBJECT_PATH)+"] deleted");
            break;
            case KAV_CB_CODE.OBJECT_DELETE_FAILED:
            break;
            case KAV_CB_CODE.GET_ENV_VAR:
                {
                    var name= Scanner.GetPropertyStr(props, KLAV_PROPS.VAR_NAME);
                    // The value property is written only when the lookup returns non-null; the `!`
                    // only silences the nullable warning.
                    var value = Scanner.GetEnvVar(name!);
                    if(value is not null)
                        Scanner.SetPropertyStr(props, KLAV_PROPS.VAR_VALUE,value);
                }
            break;
            // Child context creation and destruction, and the ignored debug code, need no
            // handling.
            case KAV_CB_CODE.CHILD_CONTEXT_CREATE:
            break;
            case KAV_CB_CODE.CHILD_CONTEXT_DESTROY:
            break;
            case KAV_CB_IGNORED:
            break;
            default:
            // Unknown codes are logged as eight hex digits and still return KAV_OK.
            if(IfLog(TRACE_LEVEL.INFO))
                Log(TRACE_LEVEL.INFO,"UNKNWON callback 0x"+((uint)cbCode).ToString("x8"));
            break;
        }
        return ret;
        

    }
    /// <summary>
    /// Uses the pointer's address as the key, creating the stack on first use; a null ctx gives key
    /// 0, which is how ScanTree registers the root.
    /// </summary>
    unsafe private void LinkCtx(Tree.ScanNode node, KLAV_Context* ctx)
    {
        var h =  (ulong) ctx;
        node.Context = new PKLAV_Context(ctx);
        if(!ContextNodes.ContainsKey(h))
            ContextNodes[h] = new();
        ContextNodes[h].Push(node);
    }
    /// <summary>
    /// Contexts that were never linked are ignored.
    /// </summary>
    unsafe private void UnlinkCtx(KLAV_Context* ctx)
    {
        var h = (ulong)ctx;
        if(!ContextNodes.ContainsKey(h))
            return;
        ContextNodes[h].Pop();
    }
    /// <summary>
    /// Returns the top of this context's stack when it is non-empty, otherwise the top of the root
    /// stack under key 0, otherwise null; e.g. an unlinked context resolves to the root during a
    /// scan.
    /// </summary>
    public override Tree.ScanNode GetNode(nint ctx)
    {    
        ulong key =(ulong) ctx;
        return ContextNodes.ContainsKey(key) && ContextNodes[key].Count > 0
        ? ContextNodes[key].Peek()
        : ContextNodes.ContainsKey(0ul)
        ? ContextNodes[0ul].Peek()
        : null;
    }
    public unsafe Tree.ScanNode GetNode(KLAV_Context* ctx)
    =>  GetNode((nint)ctx);
    public unsafe KLAV_Properties *GetIoProps(kav_context *ctx)
    => Scanner.Abi.KAV_GetIoProperties(ctx);
    /// <summary>
    /// Built fresh for each call, with every scan, detect, object and packer flag set and all
    /// heuristic levels and flags at 0.
    /// </summary>
    unsafe kav_scan_settings_t SL_GetScanParams()
    {
        return new kav_scan_settings_t
        {
            scan_mode = KAV_SCAN_ALL,
            detect_mode = KAV_DETECT_ALL,
            object_types = KAV_OBJECT_ALL,
            packer_flags = KAV_PACKER_ALL,
            heur_level_exe = 0,
            heur_level_script = 0,
            heur_flags = 0
        };
    }
    /// <summary>
    /// Override hook run after the object name is set and before processing; props is null when the
    /// context has no IO properties, and the base version does nothing.
    /// </summary>
    public virtual unsafe KLAV_ERR ConfigProps(pkav_context pctx, PropertyAccessor props)
    {
        return KLAV_ERR.KAV_OK;
    }
    /// <summary>
    /// Runs four steps in order (PrepareScan, object name, ConfigProps, processing), and the first
    /// failing step is logged and its code returned without running the rest.
    /// </summary>
    private unsafe KLAV_ERR ProcessScanContext(string action)
    {
        kav_scan_settings_t ss = SL_GetScanParams();
        
        KLAV_ERR res = KLAV_ERR.KAV_OK;
        pkav_context pctx = new pkav_context(Ctx);
        res = Args.PrepareScan(pctx);
        if(res != KLAV_ERR.KAV_OK)
        {
            Log(TRACE_LEVEL.ERROR,"unable to prepare scan: "+ res.ToString("x"));
            return res;
        }
        if(Args.ObjectName is not null)
        {
            // fixed pins the converted name bytes only while the native call runs.
            fixed(byte* pname = AbstractSdkScanner.Cstr(Args.ObjectName))
            res = Scanner.Abi.KAV_SetObjectName(Ctx, (sbyte*)pname);
            if(res != KLAV_ERR.KAV_OK)
            {
                Log(TRACE_LEVEL.ERROR,"unable to set object name: "+ res.ToString("x"));
                return res;
            }
        }
        KLAV_Properties *props = GetIoProps(Ctx);
        PropertyAccessor? pa= props == null
        ? null: new PropertyAccessor(Scanner, props);
        
        res = ConfigProps(pctx,pa!);
        if(res != KLAV_ERR.KAV_OK)
        {
            Log(TRACE_LEVEL.ERROR,"unable to config props: "+ res.ToString("x"));
            return res;
        }
        // A null action selects plain processing; otherwise the action is passed as a C string.
        if(action is null)
        {
        res = Scanner.Abi.KAV_ProcessContext(Ctx, &ss);
        }else{
            fixed(byte* paction=AbstractSdkScanner.Cstr(action))
                res = Scanner.Abi.KAV_ProcessContextWithAction(Ctx, &ss, (sbyte*) paction);
        }
        // KAV_ECANCEL is returned unlogged so ScanTree can turn it into a cancellation exception.
        if(res != KLAV_ERR.KAV_OK && res!=KLAV_ERR.KAV_ECANCEL){
            Log(TRACE_LEVEL.ERROR,"unable to process context: "+ res.ToString("x"));
            return res;
        }
        return res;
        
    }
    /// <summary>
    /// Clears the node tree and context stacks first, so one RunningScan can run several scans in
    /// turn.
    /// </summary>
    public override unsafe Tree.ScanTree ScanTree(string action)
    {
        Nodes = null; //reinitialize
        ContextNodes.Clear();
        Tree.RootNode root = new Tree.RootNode();
        Nodes = new Tree.ScanTree(root);

        // Linking the root under the null context puts it at key 0, the fallback GetNode uses for
        // any context without nodes.
        LinkCtx(root, null);
        var er= ProcessScanContext(action);
        // When KAV_ECANCEL arrives but the token was not cancelled, ThrowIfCancellationRequested
        // returns and the generic exception below is thrown instead.
        if(er == KLAV_ERR.KAV_ECANCEL)
            Args.Token.ThrowIfCancellationRequested();
        if(er != KLAV_ERR.KAV_OK)
            throw new Exception("Error scanning object: "+ er);
        return Nodes;
    }


    /// <summary>
    /// The dictionary is only cleared on an explicit Dispose, while the native context is destroyed
    /// on both paths; a destroy failure is logged, not thrown, and ScanCtx is still set to null.
    /// </summary>
    protected override unsafe void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        if(!disposedValue)
        {
            if(disposing)
            {
                ContextNodes.Clear();
            }



			// dispose unmanaged resources

            if(ScanCtx != null)
            {

				// destroy the scan context

                var er = Scanner.DestroyContext(ScanCtx);

                if(er != KLAV_ERR.KAV_OK)
                {


                    Scanner.Log(SdkTypes.TRACE_LEVEL.ERROR,"unable to destroy the scan context: "+er.ToString("x"), null);
                }
                ScanCtx = null;



            }
            disposedValue = true;
        }
    }

    /// <summary>
    /// Lets the native context be destroyed even when Dispose is never called.
    /// </summary>
    ~RunningScan()
    {

		// do not change this code. put cleanup code in 'Dispose(bool disposing)' method

		Dispose(disposing: false);
    }
}
}
