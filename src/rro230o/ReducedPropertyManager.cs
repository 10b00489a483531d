using System;
using System.Collections.Generic;

namespace rro230o{
	#region Connection

	/// <summary>
	/// Holds ten connection settings. Every setting name appears in SetDefaults, ResetProperty, GetPropertyNames, HasProperty, TryGetProperty, TrySetProperty, GetDisplayName and
	/// AddMissingValues, so adding or renaming one means editing all eight in step.
	/// </summary>
	sealed class ReducedPropertyManager : PlatformPropertyManager
	{
		#region Members

		/// <summary>
		/// Initializes the connection config properties and default values.
		/// </summary>
		public override void SetDefaults  ()
		{
			// These defaults must equal the values ResetProperty restores for each property, otherwise a
			// reset and a fresh init would disagree.
			this.AuthScheme= "None"; 
			AuthToken= ""; 
			BrowsableSchemas= ""; 
			Format= "RSS"; 
			// Max Rows defaults to -1 and is kept as an int, so TryGetProperty hands it back boxed as an int
			// rather than as text.
			MaxRows= -1; 
			this.PseudoColumns= ""; 
			this.SSLServerCert= ""; 
			// Timeout is also an int, defaulting to 60.
			Timeout= 60; 
			URI= ""; 
			// Verbosity is stored as the string "1", not as a number, and TrySetProperty stores whatever text
			// it is given.
			Verbosity= "1"; 
		}
		
		/// <summary>
		/// Resets the value of a specific connection property to the default value.
		/// </summary>
		public override  bool ResetProperty  (string propertyName)
		{
			bool reset;
			// ResetProperty matches only the spaced display names listed in GetPropertyNames. A compact spelling such as
			// "AuthScheme" finds no match here and returns false.
			bool noMatch = ! ( PropertyNameComparer.Compare(propertyName , "Auth Scheme" ) == 0 );

			if  (!noMatch)
			{	this.AuthScheme= "None"; 
				reset= true;
			}
			else
			{
				noMatch = ! ( PropertyNameComparer.Compare(propertyName , "Auth Token" ) == 0 );

				if  (!noMatch)
				{	AuthToken= ""; 
					reset= true;
				}
				else
				{
					noMatch = ! ( PropertyNameComparer.Compare(propertyName , "Browsable Schemas" ) == 0 );

					if  (!noMatch)
					{	BrowsableSchemas= ""; 
						reset= true;
					}
					else
					{
						noMatch = ! ( PropertyNameComparer.Compare(propertyName , "Format" ) == 0 );

						if  (!noMatch)
						{	Format= "RSS"; 
							reset= true;
						}
						else
						{
							noMatch = ! ( PropertyNameComparer.Compare(propertyName , "Max Rows" ) == 0 );

							if  (!noMatch)
							{	MaxRows= -1; 
								reset= true;
							}
							else
							{
								noMatch = ! ( PropertyNameComparer.Compare(propertyName , "Pseudo Columns" ) == 0 );

								if  (!noMatch)
								{	this.PseudoColumns= ""; 
									reset= true;
								}
								else
								{
									noMatch = ! ( PropertyNameComparer.Compare(propertyName , "SSL Server Cert" ) == 0 );

									if  (!noMatch)
									{	this.SSLServerCert= ""; 
										reset= true;
									}
									else
									{
										noMatch = ! ( PropertyNameComparer.Compare(propertyName , "Timeout" ) == 0 );

										if  (!noMatch)
										{	Timeout= 60; 
											reset= true;
										}
										else
										{
											noMatch = ! ( PropertyNameComparer.Compare(propertyName , "URI" ) == 0 );

											if  (!noMatch)
											{	URI= ""; 
												reset= true;
											}
											else
											{
												noMatch = ! ( PropertyNameComparer.Compare(propertyName , "Verbosity" ) == 0 );

												if  (!noMatch)
												{	Verbosity= "1"; 
													reset= true;
												}
												else
												{
													// An unknown name leaves every field unchanged and
													// returns false.
													reset= false;
												}
											}
										}
									}
								}
							}
						}
					}
				}
			}

			return reset;
		}		 	

		/// <summary>
		/// Lists all connection properties.
		/// </summary>
		public override  System.Collections.Generic.List<string>  GetPropertyNames  ()
		{
			// A new list is built on every call, so a caller may change it without affecting later
			// calls. The order here is the order callers will see.
			List<string> names = new List<string>();

			names.Add("Auth Scheme");
			names.Add("Auth Token");
			names.Add("Browsable Schemas");
			names.Add("Format");
			names.Add("Max Rows");
			names.Add("Pseudo Columns");
			names.Add("SSL Server Cert");
			names.Add("Timeout");
			names.Add("URI");
			names.Add("Verbosity");

			List<string> result = names;

			return result;
		}

		/// <summary>
		/// Checks whether a specific connection property exists.
		/// </summary>
		public override  bool HasProperty  (string propertyName)
		{
			bool exists;
			// HasProperty accepts both the compact spelling and the spaced display name of each setting.
			bool noMatch = PropertyNameComparer.Compare(propertyName , "AuthScheme") != 0 && PropertyNameComparer.Compare(propertyName , "Auth Scheme") != 0;

			if  (!noMatch)
			{	exists= true;
			}
			else
			{
				noMatch = PropertyNameComparer.Compare(propertyName , "AuthToken") != 0 && PropertyNameComparer.Compare(propertyName , "Auth Token") != 0;

				if  (!noMatch)
				{	exists= true;
				}
				else
				{
					noMatch = PropertyNameComparer.Compare(propertyName , "BrowsableSchemas") != 0 && PropertyNameComparer.Compare(propertyName , "Browsable Schemas") != 0;

					if  (!noMatch)
					{	exists= true;
					}
					else
					{
						noMatch = PropertyNameComparer.Compare(propertyName , "Format") != 0 && PropertyNameComparer.Compare(propertyName , "Format") != 0;

						if  (!noMatch)
						{	exists= true;
						}
						else
						{
							noMatch = PropertyNameComparer.Compare(propertyName , "MaxRows") != 0 && PropertyNameComparer.Compare(propertyName , "Max Rows") != 0;

							if  (!noMatch)
							{	exists= true;
							}
							else
							{
								noMatch = PropertyNameComparer.Compare(propertyName , "PseudoColumns") != 0 && PropertyNameComparer.Compare(propertyName , "Pseudo Columns") != 0;

								if  (!noMatch)
								{	exists= true;
								}
								else
								{
									noMatch = PropertyNameComparer.Compare(propertyName , "SSLServerCert") != 0 && PropertyNameComparer.Compare(propertyName , "SSL Server Cert") != 0;

									if  (!noMatch)
									{	exists= true;
									}
									else
									{
										noMatch = PropertyNameComparer.Compare(propertyName , "Timeout") != 0 && PropertyNameComparer.Compare(propertyName , "Timeout") != 0;

										if  (!noMatch)
										{	exists= true;
										}
										else
										{
											noMatch = PropertyNameComparer.Compare(propertyName , "URI") != 0 && PropertyNameComparer.Compare(propertyName , "URI") != 0;

											if  (!noMatch)
											{	exists= true;
											}
											else
											{
												noMatch = PropertyNameComparer.Compare(propertyName , "Verbosity") != 0 && PropertyNameComparer.Compare(propertyName , "Verbosity") != 0;

												if  (!noMatch)
												{	exists= true;
												}
												else
												{
													// Any other name, including null or an empty string
													// if PropertyNameComparer.Compare reports them unequal, gives false.
													exists= false;
												}
											}
										}
									}
								}
							}
						}
					}
				}
			}
			return exists;
		}

		/// <summary>
		/// Returns the value of a specific connection property.
		/// </summary>
		public override  bool TryGetProperty  (string propertyName,  out object value )
		{
			// value is set to null first so that a miss still assigns the out parameter.
			value = null ;
			bool found;
			// TryGetProperty and TrySetProperty compare against compact lowercase keys, not the spaced names that GetPropertyNames
			// lists. Whether "Auth Scheme" or "AuthScheme" matches here depends on PropertyNameComparer.Compare, so
			// pass a name normalized to these keys.
			bool noMatch = ! ( PropertyNameComparer.Compare(propertyName , "authscheme" ) == 0 );

			if  (!noMatch)
			{	value= this.AuthScheme;
				found= true;
			}
			else
			{
				noMatch = ! ( PropertyNameComparer.Compare(propertyName , "authtoken" ) == 0 );

				if  (!noMatch)
				{	value= AuthToken;
					found= true;
				}
				else
				{
					noMatch = ! ( PropertyNameComparer.Compare(propertyName , "browsableschemas" ) == 0 );

					if  (!noMatch)
					{	value= BrowsableSchemas;
						found= true;
					}
					else
					{
						noMatch = ! ( PropertyNameComparer.Compare(propertyName , "format" ) == 0 );

						if  (!noMatch)
						{	value= Format;
							found= true;
						}
						else
						{
							noMatch = ! ( PropertyNameComparer.Compare(propertyName , "maxrows" ) == 0 );

							if  (!noMatch)
							{	value= MaxRows;
								found= true;
							}
							else
							{
								noMatch = ! ( PropertyNameComparer.Compare(propertyName , "pseudocolumns" ) == 0 );

								if  (!noMatch)
								{	value= this.PseudoColumns;
									found= true;
								}
								else
								{
									noMatch = ! ( PropertyNameComparer.Compare(propertyName , "sslservercert" ) == 0 );

									if  (!noMatch)
									{	value= this.SSLServerCert;
										found= true;
									}
									else
									{
										noMatch = ! ( PropertyNameComparer.Compare(propertyName , "timeout" ) == 0 );

										if  (!noMatch)
										{	value= Timeout;
											found= true;
										}
										else
										{
											noMatch = ! ( PropertyNameComparer.Compare(propertyName , "uri" ) == 0 );

											if  (!noMatch)
											{	value= URI;
												found= true;
											}
											else
											{
												noMatch = ! ( PropertyNameComparer.Compare(propertyName , "verbosity" ) == 0 );

												if  (!noMatch)
												{	value= Verbosity;
													found= true;
												}
												else
												{
													// On a miss value stays null and the method returns
													// false.
													found= false;
												}
											}
										}
									}
								}
							}
						}
					}
				}
			}

			return found;
		}

		/// <summary>
		/// Sets the value of a specific connection property.
		/// </summary>
		public override bool TrySetProperty  (string propertyName , object value)
		{
			bool found;
			bool noMatch = ! ( PropertyNameComparer.Compare(propertyName , "authscheme" ) == 0 );

			if  (!noMatch)
			{	this.AuthScheme = Convert.ToString (value);
				found= true;
			}
			else
			{
				noMatch = ! ( PropertyNameComparer.Compare(propertyName , "authtoken" ) == 0 );

				if  (!noMatch)
				{	AuthToken = Convert.ToString (value);
					found= true;
				}
				else
				{
					noMatch = ! ( PropertyNameComparer.Compare(propertyName , "browsableschemas" ) == 0 );

					if  (!noMatch)
					{	BrowsableSchemas = Convert.ToString (value);
						found= true;
					}
					else
					{
						noMatch = ! ( PropertyNameComparer.Compare(propertyName , "format" ) == 0 );

						if  (!noMatch)
						{	Format = Convert.ToString (value);
							found= true;
						}
						else
						{
							noMatch = ! ( PropertyNameComparer.Compare(propertyName , "maxrows" ) == 0 );

							if  (!noMatch)
							{	MaxRows = Convert.ToInt32 (value);
								found= true;
							}
							else
							{
								noMatch = ! ( PropertyNameComparer.Compare(propertyName , "pseudocolumns" ) == 0 );

								if  (!noMatch)
								{	this.PseudoColumns = Convert.ToString (value);
									found= true;
								}
								else
								{
									noMatch = ! ( PropertyNameComparer.Compare(propertyName , "sslservercert" ) == 0 );

									if  (!noMatch)
									{	this.SSLServerCert = Convert.ToString (value);
										found= true;
									}
									else
									{
										noMatch = ! ( PropertyNameComparer.Compare(propertyName , "timeout" ) == 0 );

										// The same Convert.ToInt32 rules apply here. A non-numeric
										// or out-of-range value leaves Timeout unchanged, and null
										// sets it to 0.
										if  (!noMatch)
										{	Timeout = Convert.ToInt32 (value);
											found= true;
										}
										else
										{
											noMatch = ! ( PropertyNameComparer.Compare(propertyName , "uri" ) == 0 );

											if  (!noMatch)
											{	URI = Convert.ToString (value);
												found= true;
											}
											else
											{
												noMatch = ! ( PropertyNameComparer.Compare(propertyName , "verbosity" ) == 0 );

												if  (!noMatch)
												{	Verbosity = Convert.ToString (value);
													found= true;
												}
												else
												{
													found= false;
												}
											}
										}
									}
								}
							}
						}
					}
				}
			}

			return found;
		}

			/// <summary>
			/// Maps a Qualifier to its corresponding connection property.
			/// </summary>
		    public override  string  GetDisplayName  (string qualifier)
		    {
				string name;
				// GetDisplayName maps either the compact or the spaced spelling to the spaced display name
				// used by GetPropertyNames and ResetProperty.
				bool noMatch = PropertyNameComparer.Compare(qualifier , "AuthScheme") != 0 && PropertyNameComparer.Compare(qualifier , "Auth Scheme") != 0;

				if  (!noMatch)
				{	name= "Auth Scheme";
				}
				else
				{
					noMatch = PropertyNameComparer.Compare(qualifier , "AuthToken") != 0 && PropertyNameComparer.Compare(qualifier , "Auth Token") != 0;

					if  (!noMatch)
					{	name= "Auth Token";
					}
					else
					{
						noMatch = PropertyNameComparer.Compare(qualifier , "BrowsableSchemas") != 0 && PropertyNameComparer.Compare(qualifier , "Browsable Schemas") != 0;

						if  (!noMatch)
						{	name= "Browsable Schemas";
						}
						else
						{
							noMatch = PropertyNameComparer.Compare(qualifier , "Format") != 0 && PropertyNameComparer.Compare(qualifier , "Format") != 0;

							if  (!noMatch)
							{	name= "Format";
							}
							else
							{
								noMatch = PropertyNameComparer.Compare(qualifier , "MaxRows") != 0 && PropertyNameComparer.Compare(qualifier , "Max Rows") != 0;

								if  (!noMatch)
								{	name= "Max Rows";
								}
								else
								{
									noMatch = PropertyNameComparer.Compare(qualifier , "PseudoColumns") != 0 && PropertyNameComparer.Compare(qualifier , "Pseudo Columns") != 0;

									if  (!noMatch)
									{	name= "Pseudo Columns";
									}
									else
									{
										noMatch = PropertyNameComparer.Compare(qualifier , "SSLServerCert") != 0 && PropertyNameComparer.Compare(qualifier , "SSL Server Cert") != 0;

										if  (!noMatch)
										{	name= "SSL Server Cert";
										}
										else
										{
											noMatch = PropertyNameComparer.Compare(qualifier , "Timeout") != 0 && PropertyNameComparer.Compare(qualifier , "Timeout") != 0;

											if  (!noMatch)
											{	name= "Timeout";
											}
											else
											{
												noMatch = PropertyNameComparer.Compare(qualifier , "URI") != 0 && PropertyNameComparer.Compare(qualifier , "URI") != 0;

												if  (!noMatch)
												{	name= "URI";
												}
												else
												{
													noMatch = PropertyNameComparer.Compare(qualifier , "Verbosity") != 0 && PropertyNameComparer.Compare(qualifier , "Verbosity") != 0;

													if  (!noMatch)
													{	name= "Verbosity";
													}
													else
													{
														// An unknown qualifier maps to an empty string
														// rather than null.
														name= "";
													}
												}
											}
										}
									}
								}
							}
						}
					}
				}

				return name;
			}	

		 /// <summary>
		 /// Fills in only the keys that are missing, so values already in properties win over this
		 /// object's current values. The presence check goes through EngineUtil.LookupKey and the insert through
		 /// EngineUtil.LookupKey, each taking the compact name.
		 /// </summary>
		 public override void  AddMissingValues  (OrderedMap properties)
		{
			bool present  = properties.ContainsKey(EngineUtil.LookupKey("AuthScheme"));

			if(!present)
			properties.Put(EngineUtil.LookupKey("AuthScheme"), this.AuthScheme.ToString());
			present  = properties.ContainsKey(EngineUtil.LookupKey("AuthToken"));

			if(!present)
			properties.Put(EngineUtil.LookupKey("AuthToken"), AuthToken.ToString());
			present  = properties.ContainsKey(EngineUtil.LookupKey("BrowsableSchemas"));

			if(!present)
			properties.Put(EngineUtil.LookupKey("BrowsableSchemas"), BrowsableSchemas.ToString());
			present  = properties.ContainsKey(EngineUtil.LookupKey("Format"));

			if(!present)
			properties.Put(EngineUtil.LookupKey("Format"), Format.ToString());
			present  = properties.ContainsKey(EngineUtil.LookupKey("MaxRows"));

			// Integer settings are written as text, for example the default -1 becomes "-1" and 60
			// becomes "60".
			if(!present)
			properties.Put(EngineUtil.LookupKey("MaxRows"), MaxRows.ToString());
			present  = properties.ContainsKey(EngineUtil.LookupKey("PseudoColumns"));

			if(!present)
			properties.Put(EngineUtil.LookupKey("PseudoColumns"), this.PseudoColumns.ToString());
			present  = properties.ContainsKey(EngineUtil.LookupKey("SSLServerCert"));

			if(!present)
			properties.Put(EngineUtil.LookupKey("SSLServerCert"), this.SSLServerCert.ToString());
			present  = properties.ContainsKey(EngineUtil.LookupKey("Timeout"));

			if(!present)
			properties.Put(EngineUtil.LookupKey("Timeout"), Timeout.ToString());
			present  = properties.ContainsKey(EngineUtil.LookupKey("URI"));

			if(!present)
			properties.Put(EngineUtil.LookupKey("URI"), URI.ToString());
			present  = properties.ContainsKey(EngineUtil.LookupKey("Verbosity"));

			if(!present)
			properties.Put(EngineUtil.LookupKey("Verbosity"), Verbosity.ToString());
		}

		#endregion // Members
	}

	#endregion

}
