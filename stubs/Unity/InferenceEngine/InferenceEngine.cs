// Stand-in for Unity's Inference Engine package (Unity.InferenceEngine; the package can't be had
// here). It hands the work to ONNX Runtime (NuGet Microsoft.ML.OnnxRuntime): a ".sentis" file here is
// an ONNX file, and every backend runs on the CPU. Float outputs come back as Tensor<float>, integer
// outputs (ONNX int64 or int32) as Tensor<int>, as the Inference Engine converts them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.ML.OnnxRuntime;
using Ort = Microsoft.ML.OnnxRuntime.Tensors;

namespace Unity.InferenceEngine
{
    public enum BackendType { GPUCompute, GPUPixel, CPU }

    public struct TensorShape
    {
        readonly int[] _dims;

        public TensorShape(int d0) { _dims = new[] { d0 }; }
        public TensorShape(int d0, int d1) { _dims = new[] { d0, d1 }; }

        public int rank => _dims?.Length ?? 0;
        public int length { get { int n = 1; foreach (var d in _dims ?? Array.Empty<int>()) n *= d; return n; } }
        internal int[] Dims => (int[])_dims.Clone();
        internal TensorShape(int[] dims) { _dims = (int[])dims.Clone(); }
        public override string ToString() => "(" + string.Join(", ", _dims ?? Array.Empty<int>()) + ")";
    }

    /// <summary>A shape whose dimensions may be unknown until the model runs; Get answers -1 for those.</summary>
    public struct DynamicTensorShape
    {
        readonly int[] _dims;
        internal DynamicTensorShape(int[] dims) { _dims = dims; }
        public int rank => _dims.Length;
        public int Get(int axis) => _dims[axis] > 0 ? _dims[axis] : -1;
    }

    public class Model
    {
        public struct Input { public string name; public int index; public DynamicTensorShape shape; }
        public struct Output { public string name; public int index; }

        public List<Input> inputs = new List<Input>();
        public List<Output> outputs = new List<Output>();
        internal byte[] Onnx;
    }

    public static class ModelLoader
    {
        public static Model Load(string path)
        {
            var model = new Model { Onnx = File.ReadAllBytes(path) };
            using var session = new InferenceSession(model.Onnx);
            foreach (var (name, meta) in session.InputMetadata)
                model.inputs.Add(new Model.Input { name = name, index = model.inputs.Count, shape = new DynamicTensorShape(meta.Dimensions) });
            foreach (var name in session.OutputNames)
                model.outputs.Add(new Model.Output { name = name, index = model.outputs.Count });
            return model;
        }
    }

    public abstract class Tensor : IDisposable
    {
        public TensorShape shape { get; protected set; }
        internal abstract NamedOnnxValue ToOnnx(string name, Type elementType);
        /// <summary>
        /// Frees nothing in this stub, so a disposed tensor can still be read; in Unity, Dispose
        /// releases the tensor's data.
        /// </summary>
        public virtual void Dispose() { }
    }

    public class Tensor<T> : Tensor where T : unmanaged
    {
        readonly T[] _data;

        /// <summary>
        /// clearOnInit is ignored here and the data always starts zeroed, whereas Unity leaves the
        /// data uncleared when it is false.
        /// </summary>
        public Tensor(TensorShape shape, bool clearOnInit = true)
        {
            this.shape = shape;
            _data = new T[shape.length];
        }

        public Tensor(TensorShape shape, T[] srcData, int dataStartIndex = 0) : this(shape)
        {
            Array.Copy(srcData, dataStartIndex, _data, 0, _data.Length);
        }

        public void Upload(T[] srcData) => Array.Copy(srcData, _data, Math.Min(srcData.Length, _data.Length));
        public T[] DownloadToArray() => (T[])_data.Clone();

        internal override NamedOnnxValue ToOnnx(string name, Type elementType)
        {
            if (elementType == typeof(T))
                return NamedOnnxValue.CreateFromTensor(name, new Ort.DenseTensor<T>((T[])_data.Clone(), shape.Dims));
            // An int tensor fed to an int64 input, a float tensor to a double one, and so on.
            var converted = Array.CreateInstance(elementType, _data.Length);
            for (int i = 0; i < _data.Length; i++) converted.SetValue(Convert.ChangeType(_data[i], elementType), i);
            var dense = Activator.CreateInstance(typeof(Ort.DenseTensor<>).MakeGenericType(elementType), converted, shape.Dims, false);
            return (NamedOnnxValue)typeof(NamedOnnxValue).GetMethod(nameof(NamedOnnxValue.CreateFromTensor))
                .MakeGenericMethod(elementType).Invoke(null, new[] { name, dense });
        }
    }

    /// <summary>Runs a model: inputs are set by name, Schedule runs it, PeekOutput reads an output of the last run.</summary>
    public class Worker : IDisposable
    {
        readonly InferenceSession _session;
        readonly Dictionary<string, Tensor> _inputs = new Dictionary<string, Tensor>();
        readonly Dictionary<string, Tensor> _outputs = new Dictionary<string, Tensor>();
        readonly List<string> _outputNames;

        public Worker(Model model, BackendType backendType)
        {
            _session = new InferenceSession(model.Onnx);
            _outputNames = model.outputs.Select(o => o.name).ToList();
        }

        public void SetInput(string name, Tensor input) => _inputs[name] = input;

        public void Schedule()
        {
            var feeds = new List<NamedOnnxValue>();
            foreach (var (name, meta) in _session.InputMetadata)
            {
                if (!_inputs.TryGetValue(name, out var t)) throw new InvalidOperationException($"input {name} is not set");
                feeds.Add(t.ToOnnx(name, meta.ElementType));
            }
            DisposeOutputs();
            using var results = _session.Run(feeds);
            foreach (var r in results)
                _outputs[r.Name] = r.Value switch
                {
                    Ort.Tensor<float> f => new Tensor<float>(new TensorShape(f.Dimensions.ToArray()), f.ToArray()),
                    Ort.Tensor<long> l => new Tensor<int>(new TensorShape(l.Dimensions.ToArray()), l.ToArray().Select(v => (int)v).ToArray()),
                    Ort.Tensor<int> i => new Tensor<int>(new TensorShape(i.Dimensions.ToArray()), i.ToArray()),
                    var v => throw new NotSupportedException($"output {r.Name}: {v?.GetType().Name}"),
                };
        }

        public Tensor PeekOutput(string name) =>
            _outputs.TryGetValue(name, out var t) ? t : throw new ArgumentException($"no output {name}; the model has {string.Join(", ", _outputNames)}");

        void DisposeOutputs()
        {
            foreach (var t in _outputs.Values) t.Dispose();
            _outputs.Clear();
        }

        public void Dispose()
        {
            DisposeOutputs();
            _session.Dispose();
        }
    }
}
