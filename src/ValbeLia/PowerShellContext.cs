/*
 * Loads PowerShell's automation assembly from a given install folder into its own named load
 * context and drives it entirely through reflection and dynamic calls. The constructor looks up
 * the needed PowerShell types once by full name, and the Resolving handler loads further
 * dependencies from the same folder. Runspaces and pipelines are handed to callers as plain
 * objects. A typical use is CreateRunspace, OpenRunspace, optionally SetVariable, CreatePipeline,
 * AddScript and InvokePipeline, then ReadPipelineErrors to turn the pipeline's error stream into
 * one string.
 */
using System;
using System.Text;
using System.Linq;
using System.Security;
using System.Runtime.Loader;
using System.Reflection;
using System.IO;

namespace ValbeLia
{
    public class PowerShellContext : IDisposable
    {
        /// <summary>
        /// Each instance gets its own load context named after the version, so assemblies with the
        /// same names from different install folders can be loaded side by side in one process.
        /// </summary>
        private readonly AssemblyLoadContext _context;
        private readonly Assembly _psAssembly;
        private readonly string _version;
        private readonly string _installPath;
        
        // Reflection Caching
        private readonly Type _runspaceFactoryType;
        /// <summary>
        /// Each type is looked up once in the constructor and then reused by every reflection call
        /// below.
        /// </summary>
        private readonly Type _runspaceType;
        private readonly Type _pipelineType;
        private readonly Type _commandCollectionType;
        private readonly Type _psObjectType;
        private readonly Type _errorRecordType;
        private readonly Type _invocationInfoType;
        private readonly Type _initialSessionStateType;
        private readonly Type _psThreadOptionsType;
        private readonly Type _psCredentialType;

        public string Version => _version;
        public string InstallPath => _installPath;

        public PowerShellContext(string installPath, string version)
        {
            _installPath = installPath;
            _version = version;
            _context = new AssemblyLoadContext("PowerShell_" + version, isCollectible: false);
            // The handler is attached before the main assembly is loaded, so its dependencies can
            // already be resolved from the install folder during that load.
            _context.Resolving += OnContextResolving;

            string psDllPath = Path.Combine(installPath, "System.Management.Automation.dll");
            _psAssembly = _context.LoadFromAssemblyPath(psDllPath);

            _runspaceFactoryType = _psAssembly.GetType("System.Management.Automation.Runspaces.RunspaceFactory");
            _runspaceType = _psAssembly.GetType("System.Management.Automation.Runspaces.Runspace");
            _pipelineType = _psAssembly.GetType("System.Management.Automation.Runspaces.Pipeline");
            _commandCollectionType = _psAssembly.GetType("System.Management.Automation.Runspaces.CommandCollection");
            _psObjectType = _psAssembly.GetType("System.Management.Automation.PSObject");
            _errorRecordType = _psAssembly.GetType("System.Management.Automation.ErrorRecord");
            _invocationInfoType = _psAssembly.GetType("System.Management.Automation.InvocationInfo");
            _initialSessionStateType = _psAssembly.GetType("System.Management.Automation.Runspaces.InitialSessionState");
            _psThreadOptionsType = _psAssembly.GetType("System.Management.Automation.Runspaces.PSThreadOptions");
            _psCredentialType = _psAssembly.GetType("System.Management.Automation.PSCredential");

            ReqRespDNClient.Request.RecordErrMsg("PowerShellContext", $"Loaded PowerShell {version} from {installPath}");
        }

        /// <summary>
        /// Runs only when the load context cannot resolve an assembly by itself. A request for an
        /// assembly named Foo maps to installPath/Foo.dll. A missing file, or a load that throws,
        /// returns null. Load errors are logged instead of rethrown.
        /// </summary>
        private Assembly? OnContextResolving(AssemblyLoadContext context, AssemblyName assemblyName)
        {
            string assemblyPath = Path.Combine(_installPath, assemblyName.Name + ".dll");
            if (File.Exists(assemblyPath))
            {
                try 
                {
                    return context.LoadFromAssemblyPath(assemblyPath);
                }
                catch (Exception ex)
                {
                    ReqRespDNClient.Request.RecordErrMsg("PowerShellContext.Resolve", $"Failed to load {assemblyName.Name}: {ex.Message}");
                }
            }
            return null;
        }

        public object CreatePSCredential(string username, SecureString password)
        {
            // The constructor is chosen by its exact (string, SecureString) signature.
            return _psCredentialType.GetConstructor(new[] { typeof(string), typeof(SecureString) })!.Invoke(new object[] { username, password });
        }

        public object CreateRunspace(string[]? modulesToImport)
        {
            // CreateDefault takes no arguments and returns the session state that the settings
            // below change before the runspace is built from it.
            dynamic initialSessionState = _initialSessionStateType.GetMethod("CreateDefault", Type.EmptyTypes)!.Invoke(null, null)!;
            
            // Set ThreadOptions
            var threadOptionsProp = _initialSessionStateType.GetProperty("ThreadOptions");
            var defaultThreadOption = Enum.ToObject(_psThreadOptionsType, 0); // 0 == Default
            threadOptionsProp!.SetValue(initialSessionState, defaultThreadOption);

            // Set ApartmentState to MTA by default
            var apartmentStateProp = _initialSessionStateType.GetProperty("ApartmentState");
            // Set before the runspace is created, because the runspace is built from this session
            // state.
            apartmentStateProp!.SetValue(initialSessionState, System.Threading.ApartmentState.MTA);

            // Null or empty module lists skip importing. If no ImportPSModule(string[]) overload
            // exists, importing is skipped without an error.
            if (modulesToImport != null && modulesToImport.Length > 0)
            {
                var importMethod = _initialSessionStateType.GetMethod("ImportPSModule", new[] { typeof(string[]) });
                if (importMethod != null)
                    importMethod.Invoke(initialSessionState, new object[] { modulesToImport });
            }

            // The returned runspace is not open yet, so OpenRunspace must be called before
            // pipelines created from it are invoked.
            return _runspaceFactoryType.GetMethod("CreateRunspace", new[] { _initialSessionStateType })!.Invoke(null, new object[] { initialSessionState })!;
        }

        public void OpenRunspace(object runspace)
        {
            var openMethod = _runspaceType.GetMethod("Open", Type.EmptyTypes);
            openMethod!.Invoke(runspace, null);
        }

        public void SetVariable(object runspace, string name, object value)
        {
            // The variable is set through the runspace's session state proxy, using the
            // SetVariable(string, object) overload found on the proxy's runtime type.
            dynamic sessionStateProxy = _runspaceType.GetProperty("SessionStateProxy")!.GetValue(runspace)!;
            var setVariableMethod = sessionStateProxy.GetType().GetMethod("SetVariable", new[] { typeof(string), typeof(object) });
            setVariableMethod.Invoke(sessionStateProxy, new object[] { name, value });
        }
        
        public object CreatePipeline(object runspace)
        {
            // The pipeline belongs to the given runspace and starts with an empty command
            // collection.
            var createPipelineMethod = _runspaceType.GetMethod("CreatePipeline", Type.EmptyTypes);
            return createPipelineMethod!.Invoke(runspace, null)!;
        }

        public void AddScript(object pipeline, string script)
        {
            // Each call appends one more script command to the pipeline's command collection.
            dynamic commands = _pipelineType.GetProperty("Commands")!.GetValue(pipeline)!;
            var addScriptMethod = _commandCollectionType.GetMethod("AddScript", new[] { typeof(string) });
            addScriptMethod!.Invoke(commands, new object[] { script });
        }

        public void InvokePipeline(object pipeline)
        {
            // Runs synchronously and discards the returned output. Errors stay in the pipeline's
            // Error reader for ReadPipelineErrors.
            var invokeMethod = _pipelineType.GetMethod("Invoke", Type.EmptyTypes);
            invokeMethod!.Invoke(pipeline, null);
        }
        
        public object GetPipelineErrors(object pipeline)
        {
            // Returns the pipeline's error reader object as is. ReadPipelineErrors drains it.
            var errorsProperty = _pipelineType.GetProperty("Error");
            return errorsProperty!.GetValue(pipeline)!;
        }

        public string? ReadPipelineErrors(object pipeline)
        {
            dynamic errorsCollection = this.GetPipelineErrors(pipeline);
            // The count is read once, before draining, and is what the final "[errcount=N]" suffix
            // reports.
            int errCountInt = (int)errorsCollection.GetType().GetProperty("Count").GetValue(errorsCollection);
            if (errCountInt == 0)
                return null;

            StringBuilder errAggregated = new StringBuilder();
            // The EndOfPipeline property and the parameterless Read method are looked up once and
            // reused on every loop pass.
            dynamic endOfPipelineProp = errorsCollection.GetType().GetProperty("EndOfPipeline");
            dynamic pipeErrorsReader = errorsCollection.GetType().GetMethod("Read", Type.EmptyTypes);

            // Reading stops when the reader reports end of pipeline or Read returns null.
            while (!(bool)endOfPipelineProp.GetValue(errorsCollection))
            {
                dynamic item = pipeErrorsReader.Invoke(errorsCollection, null);
                if (item == null)
                    break;

                // Each error arrives wrapped in a PSObject; the ErrorRecord is its base object
                dynamic errorRecord = _psObjectType.GetProperty("BaseObject")!.GetValue(item);
                // The check compares exact types, so only base objects whose type is exactly
                // ErrorRecord add text. Anything else is read and skipped.
                if (errorRecord != null && errorRecord.GetType() == _errorRecordType)
                {
                    dynamic errorDetails = _errorRecordType.GetProperty("ErrorDetails")!.GetValue(errorRecord);
                    if (errorDetails != null)
                    {
                        // ErrorDetails carries an optional custom message, which is appended first
                        // when it is present and not empty.
                        string? msg = errorDetails.GetType().GetProperty("Message")?.GetValue(errorDetails) as string;
                        if (!string.IsNullOrEmpty(msg)) errAggregated.AppendLine(msg);
                    }

                    dynamic invocInfo = _errorRecordType.GetProperty("InvocationInfo")!.GetValue(errorRecord);
                    if (invocInfo != null)
                    {
                        dynamic invocMyCommand = _invocationInfoType.GetProperty("MyCommand")!.GetValue(invocInfo);
                        if (invocMyCommand != null)
                        {
                            string? invocMyCmdName = invocMyCommand.GetType().GetProperty("Name")?.GetValue(invocMyCommand) as string;
                            // The command name is paired with the exception message. A null
                            // exception is written as "null exception".
                            dynamic exception = _errorRecordType.GetProperty("Exception")!.GetValue(errorRecord);
                            string exceptionMessage = exception?.Message ?? "null exception";
                            errAggregated.AppendLine($"{invocMyCmdName} : {exceptionMessage}");
                        }
                        // The position message is added whenever invocation info exists, even when
                        // MyCommand is null.
                        string? positionMessage = _invocationInfoType.GetProperty("PositionMessage")?.GetValue(invocInfo) as string;
                        if (!string.IsNullOrEmpty(positionMessage)) errAggregated.AppendLine(positionMessage);
                    }

                    dynamic categoryInfo = _errorRecordType.GetProperty("CategoryInfo")!.GetValue(errorRecord);
                    if (categoryInfo != null)
                    {
                        // CategoryInfo is written through its string conversion.
                        errAggregated.AppendLine($"+ CategoryInfo: {categoryInfo}");
                    }

                    string? fullyQualifiedErrorId = _errorRecordType.GetProperty("FullyQualifiedErrorId")?.GetValue(errorRecord) as string;
                    if (!string.IsNullOrEmpty(fullyQualifiedErrorId))
                    {
                        errAggregated.AppendLine($"+ FullyQualifiedErrorId: {fullyQualifiedErrorId}");
                    }
                }
            }

            // Null is returned both for an empty error count and when no record produced any text.
            // For example, two records where only one yields lines return that text followed by "
            // [errcount=2]".
            if (errAggregated.Length > 0)
            {
                return $"{errAggregated}  [errcount={errCountInt}]";
            }
            else
            {
                return null;
            }
        }

        public void Dispose()
        {
            // Unload is only valid on a collectible context, so it is called only when the context
            // reports IsCollectible.
            if (_context != null && _context.IsCollectible)
                _context.Unload();
        }
    }
}
