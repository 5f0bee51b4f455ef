/*
 * Lists the pages the desktop view models can show.
 */
namespace Calmebex.Desktop.ViewModels;

public enum Page { Home, Protection, SelfExclusion, Support, Progress, About }
