// Stand-in for the host input system's utility classes: Logger, the code attributes, MathTools,
// ArrayTools, CollectionTools, StringTools, MiscTools, InputTools, ButtonLoopSet,
// ObjectInstanceTracker, ObjectPool, Stopwatch, ThreadedMessageQueue and NativeBuffer.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Rewired.Data.Mapping;

namespace Rewired {

    /// <summary>
    /// Writes the host's log to the console: messages to standard output, warnings and errors to
    /// standard error. Safe to call from any thread.
    /// </summary>
    public static class Logger {

        public static void Log(object message, bool requireThreadSafety = false) {
            Console.Out.WriteLine(message);
        }

        public static void LogWarning(object message, bool requireThreadSafety = false) {
            Console.Error.WriteLine("Warning: " + message);
        }

        public static void LogError(object message, bool requireThreadSafety = false) {
            Console.Error.WriteLine("Error: " + message);
        }
    }

    /// <summary>
    /// Marks whether the obfuscator may rename a member.
    /// </summary>
    [AttributeUsage(AttributeTargets.All, AllowMultiple = false, Inherited = false)]
    public sealed class CustomObfuscationAttribute : Attribute {
        public bool rename = true;
    }

    /// <summary>
    /// Marks which members of a class the obfuscator may rename.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface, AllowMultiple = false, Inherited = false)]
    public sealed class CustomClassObfuscationAttribute : Attribute {
        public bool renamePrivateMembers;
        public bool renamePubIntMembers;
    }
}

namespace Rewired.Utils.Attributes {

    /// <summary>
    /// Marks a static method that native code calls back through a delegate of the given type.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
    public sealed class MonoPInvokeCallbackAttribute : Attribute {
        public readonly Type delegateType;

        public MonoPInvokeCallbackAttribute(Type delegateType) {
            this.delegateType = delegateType;
        }
    }
}

namespace Rewired.Utils.Interfaces {

    /// <summary>
    /// src/ imports this namespace but uses none of its types; this empty type only makes the
    /// namespace exist for the compiler.
    /// </summary>
    internal static class NamespaceAnchor {
    }
}

namespace Rewired.Utils {

    public static class MathTools {

        public static int Min(int a, int b) {
            return a < b ? a : b;
        }

        public static int Abs(int value) {
            return value < 0 ? -value : value;
        }

        public static float Abs(float value) {
            return value < 0f ? -value : value;
        }

        /// <summary>
        /// -1, 0 or 1 as value is negative, zero or positive.
        /// </summary>
        public static int Sign(int value) {
            return Math.Sign(value);
        }

        public static int Clamp(int value, int min, int max) {
            if(value < min) return min;
            if(value > max) return max;
            return value;
        }

        public static float Clamp(float value, float min, float max) {
            if(value < min) return min;
            if(value > max) return max;
            return value;
        }

        public static float Clamp01(float value) {
            return Clamp(value, 0f, 1f);
        }

        /// <summary>
        /// True if the two values differ by no more than float rounding: a millionth of the larger
        /// magnitude, or a few float epsilons near zero.
        /// </summary>
        public static bool Approximately(float a, float b) {
            float tolerance = Math.Max(1E-06f * Math.Max(Math.Abs(a), Math.Abs(b)), float.Epsilon * 8f);
            return Math.Abs(b - a) < tolerance;
        }
    }

    public static class ArrayTools {

        public static void Fill<T>(T[] array, T value) {
            if(array == null) return;
            for(int i = 0; i < array.Length; i++) {
                array[i] = value;
            }
        }
    }

    public static class CollectionTools {

        /// <summary>
        /// The value stored under key if there is one and it is a T, otherwise default(T).
        /// </summary>
        public static T GetDictionaryValueSafe<T>(IDictionary<string, object> dictionary, string key) {
            object value;
            if(dictionary == null || key == null) return default(T);
            if(!dictionary.TryGetValue(key, out value)) return default(T);
            if(value is T) return (T)value;
            return default(T);
        }

        /// <summary>
        /// The value stored under key, or default(TValue) if there is none.
        /// </summary>
        public static TValue GetDictionaryValueSafe<TKey, TValue>(IDictionary<TKey, TValue> dictionary, TKey key) {
            TValue value;
            if(dictionary == null || key == null) return default(TValue);
            if(!dictionary.TryGetValue(key, out value)) return default(TValue);
            return value;
        }
    }

    public static class StringTools {

        /// <summary>
        /// A device string ready to show and compare: null becomes empty, and surrounding white
        /// space and NUL padding are trimmed.
        /// </summary>
        public static string SanitizeDeviceString(string value) {
            if(value == null) return string.Empty;
            return value.Trim().Trim('\0').Trim();
        }
    }

    public static class MiscTools {

        /// <summary>
        /// A Guid made of the first 16 bytes of the SHA1 hash of the UTF-8 text; the same text
        /// always gives the same Guid.
        /// </summary>
        public static Guid CreateGuidHashSHA1(string text) {
            byte[] hash = SHA1.HashData(Encoding.UTF8.GetBytes(text ?? string.Empty));
            byte[] bytes = new byte[16];
            Array.Copy(hash, bytes, 16);
            return new Guid(bytes);
        }

        /// <summary>
        /// A Guid that names a HID product: the vendor id in the first group, the product id in
        /// the second, the rest zero (vendor 0x045e, product 0x028e gives
        /// 0000045e-028e-0000-0000-000000000000).
        /// </summary>
        public static Guid CreateHIDProductGuid(int vendorId, int productId) {
            return new Guid(vendorId & 0xFFFF, (short)(productId & 0xFFFF), 0, 0, 0, 0, 0, 0, 0, 0, 0);
        }
    }

    public static class InputTools {

        /// <summary>
        /// Applies the host's forced 4-way hat setting to a hat of an unknown controller. Returns
        /// false if direction index (0 Up … 7 UpLeft) is not read at all; may change hatType.
        /// With ConfigVars.force4WayHats set, the diagonals are dropped and the four cardinal
        /// directions are read as Emulate4Way; otherwise every direction is read unchanged.
        /// </summary>
        public static bool HandleForced4WayHatsOnUnknownControllers(int directionIndex, ref HatType hatType) {
            if(!ReInput.configVars.force4WayHats) return true;
            if((directionIndex & 1) != 0) return false; // diagonal
            hatType = HatType.Emulate4Way;
            return true;
        }
    }

    /// <summary>
    /// Button values kept once per update loop the host runs, so a press seen in one loop is still
    /// seen in every other loop. Each set keeps, per button, the last value set and whether the
    /// button was down at any time since its loop last finished a frame; effectiveValue is the
    /// two combined.
    /// </summary>
    public class ButtonLoopSet {
        private readonly ValueSet[] sets;
        private int currentIndex;

        /// <summary>
        /// One set of buttonCount values for each loop in updateLoops (a set of flags); one set if
        /// updateLoops names none.
        /// </summary>
        public ButtonLoopSet(UpdateLoopType updateLoops, int buttonCount) {
            if(buttonCount < 0) throw new ArgumentOutOfRangeException("buttonCount");
            List<ValueSet> list = new List<ValueSet>();
            foreach(UpdateLoopType loop in Enum.GetValues(typeof(UpdateLoopType))) {
                if((updateLoops & loop) == 0) continue;
                list.Add(new ValueSet(loop, buttonCount));
            }
            if(list.Count == 0) list.Add(new ValueSet(updateLoops, buttonCount));
            sets = list.ToArray();
        }

        /// <summary>
        /// The set of the current update loop.
        /// </summary>
        public ValueSet Current { get { return sets[currentIndex]; } }

        public int Count { get { return sets.Length; } }

        public ValueSet this[int index] { get { return sets[index]; } }

        /// <summary>
        /// Makes the set of the given loop current. A loop without a set leaves Current as it is.
        /// </summary>
        public void SetUpdateLoop(UpdateLoopType updateLoop) {
            for(int i = 0; i < sets.Length; i++) {
                if(sets[i].updateLoop != updateLoop) continue;
                currentIndex = i;
                return;
            }
        }

        /// <summary>
        /// Sets a button's value, read at timestamp, in every loop's set, so each loop sees a press
        /// even if it was released before that loop ran. Values are applied in the order they are
        /// set.
        /// </summary>
        public void SetValue(int index, bool value, double timestamp) {
            for(int i = 0; i < sets.Length; i++) {
                sets[i].SetValue(index, value);
            }
        }

        /// <summary>
        /// Button values of one update loop.
        /// </summary>
        public class ValueSet {
            public readonly UpdateLoopType updateLoop;
            public readonly bool[] effectiveValue;
            private readonly bool[] value;
            private readonly bool[] wasTrueThisFrame;

            public ValueSet(UpdateLoopType updateLoop, int buttonCount) {
                this.updateLoop = updateLoop;
                effectiveValue = new bool[buttonCount];
                value = new bool[buttonCount];
                wasTrueThisFrame = new bool[buttonCount];
            }

            /// <summary>
            /// Sets a button's value in this loop's set only.
            /// </summary>
            public void SetValue(int index, bool value) {
                if(index < 0 || index >= this.value.Length) throw new ArgumentOutOfRangeException("index");
                this.value[index] = value;
                if(value) wasTrueThisFrame[index] = true;
                effectiveValue[index] = value || wasTrueThisFrame[index];
            }

            /// <summary>
            /// Ends this loop's frame: a button released during the frame now reads released.
            /// </summary>
            public void ClearWasTrueThisFrame() {
                for(int i = 0; i < value.Length; i++) {
                    wasTrueThisFrame[i] = false;
                    effectiveValue[i] = value[i];
                }
            }
        }
    }
}

namespace Rewired.Utils.Classes.Utility {

    /// <summary>
    /// Gives objects small uint ids (from 1 up, never reused) so native callbacks can carry an id
    /// as context and find the object again. Thread-safe.
    /// </summary>
    public class ObjectInstanceTracker {
        private static readonly ObjectInstanceTracker _default = new ObjectInstanceTracker();
        private readonly object sync = new object();
        private readonly Dictionary<uint, object> instances = new Dictionary<uint, object>();
        private uint lastId;

        public static ObjectInstanceTracker Default { get { return _default; } }

        /// <summary>
        /// Registers obj and returns its new id.
        /// </summary>
        public uint Register(object obj) {
            if(obj == null) throw new ArgumentNullException("obj");
            lock(sync) {
                lastId++;
                instances.Add(lastId, obj);
                return lastId;
            }
        }

        /// <summary>
        /// Forgets the object of an id. False if the id was not registered.
        /// </summary>
        public bool Unregister(uint id) {
            lock(sync) {
                return instances.Remove(id);
            }
        }

        /// <summary>
        /// The object registered under id, if there is one and it is a T.
        /// </summary>
        public bool TryGetInstance<T>(uint id, out T instance) where T : class {
            object obj;
            lock(sync) {
                instances.TryGetValue(id, out obj);
            }
            instance = obj as T;
            return instance != null;
        }
    }

    /// <summary>
    /// Keeps unused objects for reuse. Get hands out a kept object or makes a new one; Return
    /// keeps an object again. Thread-safe.
    /// </summary>
    public class ObjectPool<T> where T : class {
        private readonly object sync = new object();
        private readonly Stack<T> pool;
        private readonly Func<T> createInstance;
        private readonly Action<T> onReturn;

        /// <summary>
        /// Makes initialSize objects with createInstance up front. onReturn, if not null, is called
        /// on each object as it is returned.
        /// </summary>
        public ObjectPool(int initialSize, Func<T> createInstance, Action<T> onReturn) {
            if(createInstance == null) throw new ArgumentNullException("createInstance");
            this.createInstance = createInstance;
            this.onReturn = onReturn;
            pool = new Stack<T>(initialSize > 0 ? initialSize : 0);
            for(int i = 0; i < initialSize; i++) {
                pool.Push(createInstance());
            }
        }

        public T Get() {
            lock(sync) {
                if(pool.Count > 0) return pool.Pop();
            }
            return createInstance();
        }

        public void Return(T obj) {
            if(obj == null) return;
            if(onReturn != null) onReturn(obj);
            lock(sync) {
                pool.Push(obj);
            }
        }
    }

    /// <summary>
    /// Measures real time on the monotonic system clock.
    /// </summary>
    public class Stopwatch {
        private static readonly Stopwatch _global = new Stopwatch();
        private readonly System.Diagnostics.Stopwatch stopwatch;

        /// <summary>
        /// Started when first used and never stopped.
        /// </summary>
        public static Stopwatch Global { get { return _global; } }

        private Stopwatch() {
            stopwatch = System.Diagnostics.Stopwatch.StartNew();
        }

        public double elapsedSeconds { get { return stopwatch.Elapsed.TotalSeconds; } }
    }

    /// <summary>
    /// A queue served by its own worker threads: Enqueue adds an item and returns, and a worker
    /// takes it off and calls the handler with it. Items are handled in order when there is one
    /// worker.
    /// </summary>
    public class ThreadedMessageQueue<T> : IDisposable {
        private readonly object sync = new object();
        private readonly Queue<T> queue = new Queue<T>();
        private readonly Action<T> handler;
        private readonly int maxLength;
        private readonly int startDelay;
        private readonly bool dropOldest;
        private readonly Thread[] threads;
        private bool disposed;

        /// <param name="threadCount">Number of worker threads (at least one).</param>
        /// <param name="maxLength">Most items waiting at once; 0 or less is no limit.</param>
        /// <param name="startDelay">Milliseconds a worker waits before it starts taking items.</param>
        /// <param name="dropOldest">When full: true drops the oldest waiting item, false refuses the new one.</param>
        /// <param name="handler">Called on a worker thread with each item.</param>
        public ThreadedMessageQueue(int threadCount, int maxLength, int startDelay, bool dropOldest, Action<T> handler) {
            if(handler == null) throw new ArgumentNullException("handler");
            this.handler = handler;
            this.maxLength = maxLength;
            this.startDelay = startDelay > 0 ? startDelay : 0;
            this.dropOldest = dropOldest;
            threads = new Thread[threadCount > 0 ? threadCount : 1];
            for(int i = 0; i < threads.Length; i++) {
                threads[i] = new Thread(Run);
                threads[i].IsBackground = true;
                threads[i].Name = "ThreadedMessageQueue " + i;
                threads[i].Start();
            }
        }

        /// <summary>
        /// Adds an item for the workers. False if it was refused (queue full, or disposed).
        /// </summary>
        public bool Enqueue(T item) {
            lock(sync) {
                if(disposed) return false;
                if(maxLength > 0 && queue.Count >= maxLength) {
                    if(!dropOldest) return false;
                    queue.Dequeue();
                }
                queue.Enqueue(item);
                Monitor.Pulse(sync);
                return true;
            }
        }

        private void Run() {
            if(startDelay > 0) Thread.Sleep(startDelay);
            while(true) {
                T item;
                lock(sync) {
                    while(!disposed && queue.Count == 0) {
                        Monitor.Wait(sync);
                    }
                    if(disposed) return;
                    item = queue.Dequeue();
                }
                try {
                    handler(item);
                } catch(Exception ex) {
                    Logger.LogError("Exception in message queue handler: " + ex);
                }
            }
        }

        /// <summary>
        /// Stops the workers; items still waiting are dropped. Waits for a handler call in
        /// progress to end, unless called from a worker.
        /// </summary>
        public void Dispose() {
            lock(sync) {
                if(disposed) return;
                disposed = true;
                queue.Clear();
                Monitor.PulseAll(sync);
            }
            for(int i = 0; i < threads.Length; i++) {
                if(threads[i] == Thread.CurrentThread) continue;
                threads[i].Join();
            }
        }
    }
}

namespace Rewired.Utils.Classes.Data {

    /// <summary>
    /// A block of unmanaged memory of a fixed length, zeroed when made and freed by Dispose.
    /// </summary>
    public class NativeBuffer : IDisposable {
        private IntPtr pointer;
        private readonly int length;

        public NativeBuffer(int length) {
            if(length < 0) throw new ArgumentOutOfRangeException("length");
            this.length = length;
            pointer = Marshal.AllocHGlobal(length > 0 ? length : 1);
            for(int i = 0; i < length; i++) {
                Marshal.WriteByte(pointer, i, 0);
            }
        }

        /// <summary>
        /// Start of the memory; zero once disposed.
        /// </summary>
        public IntPtr Pointer { get { return pointer; } }

        public int Length { get { return length; } }

        public byte this[int index] {
            get {
                CheckIndex(index);
                return Marshal.ReadByte(pointer, index);
            }
            set {
                CheckIndex(index);
                Marshal.WriteByte(pointer, index, value);
            }
        }

        /// <summary>
        /// Writes one byte at index.
        /// </summary>
        public void Write(byte value, int index) {
            this[index] = value;
        }

        public static explicit operator IntPtr(NativeBuffer buffer) {
            return buffer == null ? IntPtr.Zero : buffer.pointer;
        }

        private void CheckIndex(int index) {
            if(pointer == IntPtr.Zero) throw new ObjectDisposedException("NativeBuffer");
            if(index < 0 || index >= length) throw new ArgumentOutOfRangeException("index");
        }

        ~NativeBuffer() {
            Free();
        }

        public void Dispose() {
            Free();
            GC.SuppressFinalize(this);
        }

        private void Free() {
            IntPtr p = Interlocked.Exchange(ref pointer, IntPtr.Zero);
            if(p != IntPtr.Zero) Marshal.FreeHGlobal(p);
        }
    }
}
