/*
 * Exception whose message is exactly the code string it is constructed with.
 */
using System;

namespace Syvania.Core.Crm;

public sealed class CrmException(string code) : Exception(code);
