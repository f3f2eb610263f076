using System;

namespace DnDMaker.Annotations
{
	/// <summary>
	/// Specify what is considered to be used implicitly
	/// </summary>
	[Flags]
	public enum ImplicitUseKindFlags
	{
		/// <summary>
		/// 7 = Access (1) | Assign (2) | InstantiatedWithFixedConstructorSignature (4).
		/// </summary>
		Default = 7,
		/// <summary>Indicates implicit access to the target</summary>
		Access = 1,
		/// <summary>Indicates implicit assignment to the target</summary>
		Assign = 2,
		/// <summary>Indicates implicit instantiation of a type with fixed constructor signature.
		/// That means any unused constructor parameters won't be reported as such</summary>
		InstantiatedWithFixedConstructorSignature = 4,
		/// <summary>Indicates implicit instantiation of a type</summary>
		InstantiatedNoFixedConstructorSignature = 8,
	}

	/// <summary>
	/// Specify what is considered to be used implicitly
	/// </summary>
	[Flags]
	public enum ImplicitUseTargetFlags
	{
		/// <summary>
		/// Same value as Itself.
		/// </summary>
		Default = 1,
		Itself = 1,
		/// <summary>Members of an entity marked with attribute are considered used</summary>
		Members = 2,
		/// <summary>Entity marked with attribute and all its members considered used</summary>
		WithMembers = Itself | Members,
	}

	/// <summary>
	/// The type of an assertion condition.
	/// </summary>
	public enum AssertionConditionType
	{
		/// <summary>
		/// Values are explicit, so reordering members does not change them.
		/// </summary>
		IS_TRUE = 0,
		IS_FALSE = 1,
		IS_NULL = 2,
		IS_NOT_NULL = 3
	}

	/// <summary>
	/// The kind of access made to a collection.
	/// </summary>
	[Flags]
	public enum CollectionAccessType
	{
		None = 0,
		Read = 1,
		ModifyExistingContent = 2,
		/// <summary>
		/// 6 is ModifyExistingContent (2) plus bit 4, which has no named member.
		/// </summary>
		UpdatedContent = 6
	}
}
