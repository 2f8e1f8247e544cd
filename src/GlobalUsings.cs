// Namespaces and types that some files use without importing them. System itself is not imported
// everywhere, because its Object and Random would clash with UnityEngine's.
global using System.Collections.Generic;
global using System.IO;
global using UnityEngine;
global using Il2CppInterop.Runtime;
global using Array = System.Array;
global using Convert = System.Convert;
global using DateTime = System.DateTime;
global using Enum = System.Enum;
global using Environment = System.Environment;
global using Exception = System.Exception;
global using IntPtr = System.IntPtr;
global using Type = System.Type;
