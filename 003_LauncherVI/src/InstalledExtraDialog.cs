/*
 * Immutable records pair each offered repository extra with its target, seed flag, display text
 * and byte size, then hold a dialog's action with selected and unselected extras.
 */
using System;
using System.Collections.Generic;
using LauncherVI.Engine;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace LauncherVI;

internal sealed record PendingRepositoryExtra(RepositoryExtra Extra, string Target, bool IsSeedExtra, string Title, string Description, long SizeBytes);
internal sealed record RepositoryExtrasSelection(RepositoryExtrasDialogAction Action, IReadOnlyList<PendingRepositoryExtra> Selected, IReadOnlyList<PendingRepositoryExtra> Unselected);
