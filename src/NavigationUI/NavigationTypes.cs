// Enums and interfaces shared by NavigationUI and its callers.

namespace NavigationUI
{
    /// <summary>State of the fixed navigation bars; the default (UnFade) means visible.</summary>
    public enum FadeType
    {
        UnFade = 0,
        In = UnFade,
        Fade
    }

    /// <summary>Which navigation bar(s) fade on inactivity.</summary>
    public enum NavigationBarType
    {
        Both,
        Top,
        Bottom
    }

    public interface INavigationUI
    {
        void SetRootMenu(FixedNavigationUI.UpdateNavigationMenuEventArgs root);
    }

    public interface IMenuBuilder
    {
        void BuildRoot(INavigationUI menu);
        void Build(string name, INavigationUI menu);
    }

    /// <summary>Marks a page hosted by the navigation UI.</summary>
    public interface INavigationUIContainer
    {
    }
}
