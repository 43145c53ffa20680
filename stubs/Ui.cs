// Stand-in for the game's user interface: only what the mod calls, plus what the example and tests
// need to play the game's part. Not the game's code; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Mafi.Core.Factory.Machines;
using Mafi.Core.Syncers;
using Mafi.Localization;
using Mafi.Unity.UiToolkit.Component;

namespace Mafi.Core.Syncers
{
    public interface IUpdaterRegistrar
    {
        Observer<T> Observe<T>(Func<T> getValue);
    }

    /// <summary>
    /// Runs its action on a frame update when the observed value has changed.
    /// </summary>
    public sealed class Observer<T>
    {
        private readonly Func<T> m_getValue;
        private T m_lastValue;
        private Action<T> m_action;

        public Observer(Func<T> getValue)
        {
            m_getValue = getValue;
            m_lastValue = getValue();
        }

        public void Do(Action<T> action) => m_action = action;

        internal void Update()
        {
            T value = m_getValue();
            if (EqualityComparer<T>.Default.Equals(value, m_lastValue))
            {
                return;
            }

            m_lastValue = value;
            m_action?.Invoke(value);
        }
    }
}

namespace Mafi.Unity.UiToolkit.Component
{
    public abstract class UiComponent
    {
    }
}

namespace Mafi.Unity.UiToolkit.Library
{
    public sealed class ButtonIconText : UiComponent
    {
        private Action m_onClick;

        public ButtonIconText(string iconPath, LocStrFormatted text)
        {
            Text = text.ToString();
        }

        public string Text { get; private set; }

        public bool IsVisible { get; private set; } = true;

        public bool IsSelected { get; private set; }

        public ButtonIconText Toggleable() => this;

        public ButtonIconText Visible(bool visible)
        {
            IsVisible = visible;
            return this;
        }

        public ButtonIconText Selected(bool selected)
        {
            IsSelected = selected;
            return this;
        }

        public void OnClick(Action action) => m_onClick = action;

        public void SetValue(LocStrFormatted text) => Text = text.ToString();

        /// <summary>
        /// What a player's click does; a hidden button can't be clicked.
        /// </summary>
        public void Click()
        {
            if (IsVisible)
            {
                m_onClick?.Invoke();
            }
        }
    }
}

namespace Mafi.Unity.Ui
{
    public sealed class UiContext
    {
    }

    public sealed class StatisticsWindow
    {
        public sealed class Controller
        {
        }
    }
}

namespace Mafi.Unity.Ui.Inspectors
{
    public sealed class MachineInspector : IUpdaterRegistrar
    {
        private readonly List<UiComponent[]> m_panels = new List<UiComponent[]>();
        private readonly List<Action> m_updates = new List<Action>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public MachineInspector(UiContext context, StatisticsWindow.Controller statistics)
        {
        }

        /// <summary>
        /// The machine shown.
        /// </summary>
        public Machine Entity { get; set; }

        public IReadOnlyList<UiComponent[]> Panels => m_panels;

        public void AddPanelWithHeader(params UiComponent[] components) => m_panels.Add(components);

        public Observer<T> Observe<T>(Func<T> getValue)
        {
            var observer = new Observer<T>(getValue);
            m_updates.Add(observer.Update);
            return observer;
        }

        /// <summary>
        /// A frame update.
        /// </summary>
        public void Update()
        {
            foreach (Action update in m_updates)
            {
                update();
            }
        }
    }
}
