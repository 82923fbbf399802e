using ElmeRo.Core.Api;
using ElmeRo.Core.Auth;
using ElmeRo.Core.Platform;

namespace ElmeRo.Core.ViewModels;

/// <summary>The shell-level dependencies the three member pages share.</summary>
public sealed record MembersServices(IMembersApi Api, IAccessService Access, IDialogService Dialogs, IFilePicker Files);
