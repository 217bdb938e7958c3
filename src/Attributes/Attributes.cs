/*
 * Defines two data-free marker attributes that may be applied only to classes.
 */
global using System;

namespace Attributes;

[AttributeUsage(AttributeTargets.Class)]
public class DoesNotUseComPortAttribute : Attribute { }

[AttributeUsage(AttributeTargets.Class)]
public class SingleInstanceMeterAttribute : Attribute { }
