using System;

namespace KRResources;

/// <summary>
/// 资源准备过程
/// </summary>
public class KRPrepareProgressEventArgs : EventArgs
{
}
