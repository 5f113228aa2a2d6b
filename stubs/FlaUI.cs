// Stand-in for Windows UI Automation as FlaUI gives it (FlaUI.UIA3 and FlaUI.Core), which needs
// Windows. The desktop's windows and their elements come from the text file that the environment
// variable TASKBAR_FILE names, read afresh on every GetDesktop(): one element a line,
// "<window class>: <accessible name>". No variable or no file: a desktop with no windows.

namespace FlaUI.Core.Conditions
{
    using FlaUI.Core.AutomationElements;

    public abstract class ConditionBase
    {
        internal abstract bool Matches(AutomationElement element);

        public ConditionBase Or(ConditionBase other) => new OrCondition(this, other);
    }

    sealed class PropertyCondition : ConditionBase
    {
        readonly string _className;

        internal PropertyCondition(string className) => _className = className;

        internal override bool Matches(AutomationElement element) => element.ClassName == _className;
    }

    sealed class OrCondition : ConditionBase
    {
        readonly ConditionBase _left;
        readonly ConditionBase _right;

        internal OrCondition(ConditionBase left, ConditionBase right)
        {
            _left = left;
            _right = right;
        }

        internal override bool Matches(AutomationElement element) => _left.Matches(element) || _right.Matches(element);
    }

    public sealed class ConditionFactory
    {
        public ConditionBase ByClassName(string className) => new PropertyCondition(className);
    }
}

namespace FlaUI.Core.AutomationElements
{
    using FlaUI.Core.Conditions;

    public class AutomationElement
    {
        readonly List<AutomationElement> _children = new();

        internal AutomationElement(string className, string name)
        {
            ClassName = className;
            Name = name;
        }

        internal string ClassName { get; }
        public string Name { get; }

        public AutomationElement[] FindAllChildren(Func<ConditionFactory, ConditionBase> conditionFunc)
        {
            ConditionBase condition = conditionFunc(new ConditionFactory());
            return _children.Where(condition.Matches).ToArray();
        }

        public AutomationElement[] FindAllDescendants() =>
            _children.SelectMany(child => new[] { child }.Concat(child.FindAllDescendants())).ToArray();

        /// <summary>One child window a class named in the file, holding that class's elements.</summary>
        internal static AutomationElement LoadDesktop(string? path)
        {
            AutomationElement desktop = new("#32769", "Desktop");
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return desktop;
            foreach (string line in File.ReadAllLines(path))
            {
                int colon = line.IndexOf(':');
                if (colon <= 0) continue;
                string className = line.Substring(0, colon).Trim();
                AutomationElement? window = desktop._children.FirstOrDefault(child => child.ClassName == className);
                if (window is null)
                {
                    window = new AutomationElement(className, string.Empty);
                    desktop._children.Add(window);
                }
                window._children.Add(new AutomationElement(string.Empty, line.Substring(colon + 1).Trim()));
            }
            return desktop;
        }
    }
}

namespace FlaUI.UIA3
{
    using FlaUI.Core.AutomationElements;

    public sealed class UIA3Automation : IDisposable
    {
        public AutomationElement GetDesktop() => AutomationElement.LoadDesktop(Environment.GetEnvironmentVariable("TASKBAR_FILE"));

        public void Dispose()
        {
        }
    }
}
