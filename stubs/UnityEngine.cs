// Stand-in for the Unity engine: only the members the library calls. The Android bridge reaches
// the Java side's stand-ins (JavaSide.cs) by their Java class names, in this same assembly.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
	public enum RuntimePlatform
	{
		Android,
	}
	
	public static class Application
	{
		// The stand-in always runs as Android, the one platform the library implements.
		public static RuntimePlatform platform
		{
			get { return RuntimePlatform.Android; }
		}
	}
	
	public sealed class AddComponentMenu : Attribute
	{
		public AddComponentMenu( string menuName )
		{
		}
	}
	
	public static class Debug
	{
		public static void LogException( Exception exception )
		{
			Console.Error.WriteLine( exception );
		}
	}
	
	public class MonoBehaviour
	{
		public GameObject gameObject { get; internal set; }
	}
	
	public sealed class GameObject
	{
		// Unity messages from the Java side find their object by name; the newest of a name wins.
		private static readonly Dictionary<string, GameObject> named = new Dictionary<string, GameObject>();
		
		private readonly List<MonoBehaviour> components = new List<MonoBehaviour>();
		
		public GameObject( string name )
		{
			named[name] = this;
		}
		
		internal static GameObject Find( string name )
		{
			return named[name];
		}
		
		public MonoBehaviour AddComponent( Type type )
		{
			MonoBehaviour component = (MonoBehaviour)Activator.CreateInstance( type );
			component.gameObject = this;
			this.components.Add( component );
			return component;
		}
		
		/// <summary>
		/// Like the engine, reaches private methods and those of base classes; a component without
		/// the method is passed over.
		/// </summary>
		public void SendMessage( string methodName, object value = null )
		{
			foreach ( MonoBehaviour component in this.components )
			{
				for ( Type type = component.GetType(); type != null; type = type.BaseType )
				{
					MethodInfo method = type.GetMethod( methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly );
					if ( method != null )
					{
						method.Invoke( component, method.GetParameters().Length == 0 ? null : new[] { value } );
						break;
					}
				}
			}
		}
	}
	
	public sealed class AndroidJavaException : Exception
	{
		public AndroidJavaException( string message )
			: base( message )
		{
		}
	}
	
	/// <summary>
	/// A handle on a Java-side object: members are called by name, handles among the arguments are
	/// unwrapped, and what the Java side throws comes back as AndroidJavaException.
	/// </summary>
	public class AndroidJavaObject : IDisposable
	{
		private object instance = null;
		
		public AndroidJavaObject( string className, params object[] args )
		{
			this.instance = Activator.CreateInstance( FindClass( className ), Unwrap( args ) );
		}
		
		internal AndroidJavaObject( object instance )
		{
			this.instance = instance;
		}
		
		protected static Type FindClass( string className )
		{
			return typeof( AndroidJavaObject ).Assembly.GetType( className, true );
		}
		
		private static object[] Unwrap( object[] args )
		{
			// A lone null argument arrives as a null array; Java takes it as one null argument.
			return ( args ?? new object[] { null } ).Select( arg => arg is AndroidJavaObject handle ? handle.instance : arg ).ToArray();
		}
		
		internal static object Wrap( object value, Type type )
		{
			return type == typeof( AndroidJavaObject ) && value != null ? new AndroidJavaObject( value ) : value;
		}
		
		public void Call( string methodName, params object[] args )
		{
			this.Invoke( methodName, args );
		}
		
		public T Call<T>( string methodName, params object[] args )
		{
			return (T)Wrap( this.Invoke( methodName, args ), typeof( T ) );
		}
		
		public T Get<T>( string fieldName )
		{
			return (T)Wrap( this.instance.GetType().GetField( fieldName ).GetValue( this.instance ), typeof( T ) );
		}
		
		private object Invoke( string methodName, object[] args )
		{
			try
			{
				return this.instance.GetType().GetMethod( methodName ).Invoke( this.instance, Unwrap( args ) );
			}
			catch ( TargetInvocationException ex )
			{
				throw new AndroidJavaException( ex.InnerException.Message );
			}
		}
		
		public void Dispose()
		{
			this.instance = null;
		}
	}
	
	public sealed class AndroidJavaClass : AndroidJavaObject
	{
		private readonly Type type;
		
		public AndroidJavaClass( string className )
			: base( (object)null )
		{
			this.type = FindClass( className );
		}
		
		public T GetStatic<T>( string fieldName )
		{
			return (T)Wrap( this.type.GetField( fieldName ).GetValue( null ), typeof( T ) );
		}
	}
	
	/// <summary>
	/// Stands for a C# object that implements a Java interface; the Java side calls its methods by
	/// name through Invoke, Java objects arriving as AndroidJavaObject.
	/// </summary>
	public class AndroidJavaProxy
	{
		public AndroidJavaProxy( string javaInterface )
		{
		}
		
		public void Invoke( string methodName, params object[] args )
		{
			MethodInfo method = this.GetType().GetMethod( methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic );
			ParameterInfo[] parameters = method.GetParameters();
			method.Invoke( this, args.Select( ( arg, i ) => AndroidJavaObject.Wrap( arg, parameters[i].ParameterType ) ).ToArray() );
		}
	}
}
