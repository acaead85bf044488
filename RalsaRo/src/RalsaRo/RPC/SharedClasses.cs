/*
 * Declares two empty marker attributes, one for properties and fields, one for methods.
 */
using System;
using System.Runtime.Serialization.Json;

namespace RalsaRo.RPC {
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
	public class NoAngular : Attribute {}


	[AttributeUsage(AttributeTargets.Method)]
	public class FireAndForget : Attribute {}


}
