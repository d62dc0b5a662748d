// Stand-in for AutoCAD's managed API (not Autodesk's code): prompt options, prompt results, keywords.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus
    {
        Keyword = -5005,
        Cancel = -5002,
        Error = -5001,
        None = 5000,
        Modeless = 5027,
        Other = 5028,
        OK = 5100,
    }

    public partial class Keyword
    {
        internal Keyword(string globalName, string localName, string displayName, bool visible, bool enabled)
        {
            GlobalName = globalName;
            LocalName = localName;
            DisplayName = displayName;
            Visible = visible;
            Enabled = enabled;
        }

        public string GlobalName { get; set; }
        public string LocalName { get; set; }
        public string DisplayName { get; set; }
        public bool Visible { get; set; }
        public bool Enabled { get; set; }
    }

    public partial class KeywordCollection : IEnumerable
    {
        private readonly List<Keyword> keywords = new List<Keyword>();

        public string Default { get; set; }

        public void Add(string globalName)
        {
            Add(globalName, globalName, globalName, true, true);
        }

        public void Add(string globalName, string localName, string displayName, bool visible, bool enabled)
        {
            keywords.Add(new Keyword(globalName, localName, displayName, visible, enabled));
        }

        public string GetDisplayString(bool showNoDefault)
        {
            var shown = keywords.Where(k => k.Visible && k.Enabled).Select(k => k.DisplayName).ToList();
            if (shown.Count == 0)
            {
                return "";
            }
            var text = " [" + string.Join("/", shown) + "]";
            if (!showNoDefault && !string.IsNullOrEmpty(Default))
            {
                text += " <" + Default + ">";
            }
            return text;
        }

        public IEnumerator GetEnumerator()
        {
            return keywords.GetEnumerator();
        }

        // Global name of the keyword the text names: whole global or local name, or a unique prefix; null if none.
        internal string Match(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }
            var enabled = keywords.Where(k => k.Enabled).ToList();
            var exact = enabled.FirstOrDefault(k =>
                string.Equals(k.GlobalName, text, StringComparison.OrdinalIgnoreCase)
                || string.Equals(k.LocalName, text, StringComparison.OrdinalIgnoreCase));
            if (exact != null)
            {
                return exact.GlobalName;
            }
            var prefixed = enabled.Where(k =>
                k.GlobalName.StartsWith(text, StringComparison.OrdinalIgnoreCase)
                || k.LocalName.StartsWith(text, StringComparison.OrdinalIgnoreCase)).ToList();
            return prefixed.Count == 1 ? prefixed[0].GlobalName : null;
        }
    }

    public abstract partial class PromptOptions
    {
        protected PromptOptions(string message)
        {
            Message = message;
        }

        public string Message { get; set; }

        public KeywordCollection Keywords { get; } = new KeywordCollection();

        public bool AppendKeywordsToMessage { get; set; } = true;

        internal virtual string DefaultText => null;

        // The text shown at the prompt: message, keywords and default as AutoCAD appends them.
        internal string FullMessage()
        {
            var message = Message ?? "";
            var keywords = AppendKeywordsToMessage ? Keywords.GetDisplayString(true) : "";
            var def = DefaultText;
            if (keywords.Length == 0 && def == null)
            {
                return message;
            }
            var trimmed = message.TrimEnd();
            var colon = trimmed.EndsWith(":");
            if (colon)
            {
                trimmed = trimmed.Substring(0, trimmed.Length - 1).TrimEnd();
            }
            return trimmed + keywords + (def != null ? " <" + def + ">" : "") + ": ";
        }
    }

    public partial class PromptPointOptions : PromptOptions
    {
        public PromptPointOptions(string message)
            : base(message)
        {
        }

        public bool AllowNone { get; set; }
        public bool AllowArbitraryInput { get; set; }
        public Point3d BasePoint { get; set; }
    }

    public partial class PromptEntityOptions : PromptOptions
    {
        internal readonly List<Tuple<Type, bool>> AllowedClasses = new List<Tuple<Type, bool>>();

        public PromptEntityOptions(string message)
            : base(message)
        {
        }

        public bool AllowNone { get; set; }
        public bool AllowObjectOnLockedLayer { get; set; }
        internal string RejectMessage { get; private set; }

        public void SetRejectMessage(string message)
        {
            RejectMessage = message;
        }

        public void AddAllowedClass(Type type, bool exactMatch)
        {
            if (RejectMessage == null)
            {
                throw new InvalidOperationException("SetRejectMessage must be called before AddAllowedClass.");
            }
            AllowedClasses.Add(Tuple.Create(type, exactMatch));
        }
    }

    public abstract partial class PromptNumericalOptions : PromptOptions
    {
        protected PromptNumericalOptions(string message)
            : base(message)
        {
        }

        public bool AllowNone { get; set; }
        public bool AllowZero { get; set; } = true;
        public bool AllowNegative { get; set; } = true;
        public bool AllowArbitraryInput { get; set; }
        public bool UseDefaultValue { get; set; }
    }

    public partial class PromptDoubleOptions : PromptNumericalOptions
    {
        public PromptDoubleOptions(string message)
            : base(message)
        {
        }

        public double DefaultValue { get; set; }

        internal override string DefaultText =>
            UseDefaultValue ? DefaultValue.ToString(System.Globalization.CultureInfo.InvariantCulture) : null;
    }

    public partial class PromptIntegerOptions : PromptNumericalOptions
    {
        public PromptIntegerOptions(string message)
            : base(message)
        {
        }

        public int DefaultValue { get; set; }
        public int LowerLimit { get; set; } = int.MinValue;
        public int UpperLimit { get; set; } = int.MaxValue;

        internal override string DefaultText => UseDefaultValue ? DefaultValue.ToString() : null;
    }

    public partial class PromptStringOptions : PromptOptions
    {
        public PromptStringOptions(string message)
            : base(message)
        {
        }

        public bool AllowSpaces { get; set; }
        public string DefaultValue { get; set; }
        public bool UseDefaultValue { get; set; }

        internal override string DefaultText => UseDefaultValue ? DefaultValue : null;
    }

    public partial class PromptKeywordOptions : PromptOptions
    {
        public PromptKeywordOptions(string message)
            : base(message)
        {
        }

        public bool AllowNone { get; set; }
        public bool AllowArbitraryInput { get; set; }

        internal override string DefaultText => string.IsNullOrEmpty(Keywords.Default) ? null : Keywords.Default;
    }

    public partial class PromptSelectionOptions
    {
        public string MessageForAdding { get; set; }
        public bool SingleOnly { get; set; }
        public bool SinglePickInSpace { get; set; }
        public bool AllowDuplicates { get; set; }
        public bool RejectObjectsOnLockedLayers { get; set; }
    }

    public partial class PromptOpenFileOptions : PromptOptions
    {
        public PromptOpenFileOptions(string message)
            : base(message)
        {
        }
    }

    public partial class PromptResult
    {
        internal PromptResult(PromptStatus status, string stringResult)
        {
            Status = status;
            StringResult = stringResult;
        }

        public PromptStatus Status { get; }

        public string StringResult { get; }

        public override string ToString()
        {
            return "(" + Status + "," + StringResult + ")";
        }
    }

    public partial class PromptPointResult : PromptResult
    {
        internal PromptPointResult(PromptStatus status, string stringResult, Point3d value)
            : base(status, stringResult)
        {
            Value = value;
        }

        public Point3d Value { get; }
    }

    public partial class PromptEntityResult : PromptResult
    {
        /// <summary>
        /// The picked point argument is dropped and this result has no PickedPoint, unlike AutoCAD,
        /// whose PromptEntityResult exposes the point where the entity was picked.
        /// </summary>
        internal PromptEntityResult(PromptStatus status, string stringResult, ObjectId objectId, Point3d pickedPoint)
            : base(status, stringResult)
        {
            ObjectId = objectId;
        }

        public ObjectId ObjectId { get; }
    }

    public partial class PromptDoubleResult : PromptResult
    {
        internal PromptDoubleResult(PromptStatus status, string stringResult, double value)
            : base(status, stringResult)
        {
            Value = value;
        }

        public double Value { get; }
    }

    public partial class PromptIntegerResult : PromptResult
    {
        internal PromptIntegerResult(PromptStatus status, string stringResult, int value)
            : base(status, stringResult)
        {
            Value = value;
        }

        public int Value { get; }
    }

    public partial class PromptFileNameResult : PromptResult
    {
        internal PromptFileNameResult(PromptStatus status, string stringResult)
            : base(status, stringResult)
        {
        }
    }

    public partial class PromptSelectionResult
    {
        internal PromptSelectionResult(PromptStatus status, SelectionSet value)
        {
            Status = status;
            Value = value;
        }

        public PromptStatus Status { get; }

        public SelectionSet Value { get; }

        public override string ToString()
        {
            return "(" + Status + "," + (Value == null ? 0 : Value.Count) + ")";
        }
    }
}
