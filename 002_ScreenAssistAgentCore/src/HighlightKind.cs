/*
 * Three states; None is the zero value, so it is the default.
 */
namespace ScreenAssist.Agent.Core;

public enum HighlightKind { None, Show, Clear }
