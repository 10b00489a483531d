using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Runtime;

namespace rro230o{
	#region Connection

	/// <summary>
	/// Holds ten connection settings. Every setting name appears in zx, zh, zb, zm, tV, tr, zt and
	/// zO, so adding or renaming one means editing all eight in step.
	/// </summary>
	sealed class VVD : VVE
	{
		#region Members

		/// <summary>
		/// Initializes the connection config properties and default values.
		/// </summary>
		public override void zx  ()
		{
			// These defaults must equal the values zh restores for each property, otherwise a
			// reset and a fresh init would disagree.
			this.K= "None"; 
			q= ""; 
			U= ""; 
			f= "RSS"; 
			// Max Rows defaults to -1 and is kept as an int, so tV hands it back boxed as an int
			// rather than as text.
			gma= -1; 
			this.o= ""; 
			this.Z= ""; 
			// Timeout is also an int, defaulting to 60.
			gmf= 60; 
			qq= ""; 
			// Verbosity is stored as the string "1", not as a number, and tr stores whatever text
			// it is given.
			qp= "1"; 
		}
		
		/// <summary>
		/// Resets the value of a specific connection property to the default value.
		/// </summary>
		public override  bool zh  (string propertyName)
		{
			bool reset;
			// zh matches only the spaced display names listed in zb. A compact spelling such as
			// "AuthScheme" finds no match here and returns false.
			bool noMatch = ! ( gmh.Compare(propertyName , "Auth Scheme" ) == 0 );

			if  (!noMatch)
			{	this.K= "None"; 
				reset= true;
			}
			else
			{
				noMatch = ! ( gmh.Compare(propertyName , "Auth Token" ) == 0 );

				if  (!noMatch)
				{	q= ""; 
					reset= true;
				}
				else
				{
					noMatch = ! ( gmh.Compare(propertyName , "Browsable Schemas" ) == 0 );

					if  (!noMatch)
					{	U= ""; 
						reset= true;
					}
					else
					{
						noMatch = ! ( gmh.Compare(propertyName , "Format" ) == 0 );

						if  (!noMatch)
						{	f= "RSS"; 
							reset= true;
						}
						else
						{
							noMatch = ! ( gmh.Compare(propertyName , "Max Rows" ) == 0 );

							if  (!noMatch)
							{	gma= -1; 
								reset= true;
							}
							else
							{
								noMatch = ! ( gmh.Compare(propertyName , "Pseudo Columns" ) == 0 );

								if  (!noMatch)
								{	this.o= ""; 
									reset= true;
								}
								else
								{
									noMatch = ! ( gmh.Compare(propertyName , "SSL Server Cert" ) == 0 );

									if  (!noMatch)
									{	this.Z= ""; 
										reset= true;
									}
									else
									{
										noMatch = ! ( gmh.Compare(propertyName , "Timeout" ) == 0 );

										if  (!noMatch)
										{	gmf= 60; 
											reset= true;
										}
										else
										{
											noMatch = ! ( gmh.Compare(propertyName , "URI" ) == 0 );

											if  (!noMatch)
											{	qq= ""; 
												reset= true;
											}
											else
											{
												noMatch = ! ( gmh.Compare(propertyName , "Verbosity" ) == 0 );

												if  (!noMatch)
												{	qp= "1"; 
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
		public override  System.Collections.Generic.List<string>  zb  ()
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
		public override  bool zm  (string propertyName)
		{
			bool exists;
			// zm accepts both the compact spelling and the spaced display name of each setting.
			bool noMatch = gmh.Compare(propertyName , "AuthScheme") != 0 && gmh.Compare(propertyName , "Auth Scheme") != 0;

			if  (!noMatch)
			{	exists= true;
			}
			else
			{
				noMatch = gmh.Compare(propertyName , "AuthToken") != 0 && gmh.Compare(propertyName , "Auth Token") != 0;

				if  (!noMatch)
				{	exists= true;
				}
				else
				{
					noMatch = gmh.Compare(propertyName , "BrowsableSchemas") != 0 && gmh.Compare(propertyName , "Browsable Schemas") != 0;

					if  (!noMatch)
					{	exists= true;
					}
					else
					{
						noMatch = gmh.Compare(propertyName , "Format") != 0 && gmh.Compare(propertyName , "Format") != 0;

						if  (!noMatch)
						{	exists= true;
						}
						else
						{
							noMatch = gmh.Compare(propertyName , "MaxRows") != 0 && gmh.Compare(propertyName , "Max Rows") != 0;

							if  (!noMatch)
							{	exists= true;
							}
							else
							{
								noMatch = gmh.Compare(propertyName , "PseudoColumns") != 0 && gmh.Compare(propertyName , "Pseudo Columns") != 0;

								if  (!noMatch)
								{	exists= true;
								}
								else
								{
									noMatch = gmh.Compare(propertyName , "SSLServerCert") != 0 && gmh.Compare(propertyName , "SSL Server Cert") != 0;

									if  (!noMatch)
									{	exists= true;
									}
									else
									{
										noMatch = gmh.Compare(propertyName , "Timeout") != 0 && gmh.Compare(propertyName , "Timeout") != 0;

										if  (!noMatch)
										{	exists= true;
										}
										else
										{
											noMatch = gmh.Compare(propertyName , "URI") != 0 && gmh.Compare(propertyName , "URI") != 0;

											if  (!noMatch)
											{	exists= true;
											}
											else
											{
												noMatch = gmh.Compare(propertyName , "Verbosity") != 0 && gmh.Compare(propertyName , "Verbosity") != 0;

												if  (!noMatch)
												{	exists= true;
												}
												else
												{
													// Any other name, including null or an empty string
													// if gmh.Compare reports them unequal, gives false.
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
		public override  bool tV  (string propertyName,  out object value )
		{
			// value is set to null first so that a miss still assigns the out parameter.
			value = null ;
			bool found;
			// tV and tr compare against compact lowercase keys, not the spaced names that zb
			// lists. Whether "Auth Scheme" or "AuthScheme" matches here depends on gmh.Compare, so
			// pass a name normalized to these keys.
			bool noMatch = ! ( gmh.Compare(propertyName , "authscheme" ) == 0 );

			if  (!noMatch)
			{	value= this.K;
				found= true;
			}
			else
			{
				noMatch = ! ( gmh.Compare(propertyName , "authtoken" ) == 0 );

				if  (!noMatch)
				{	value= q;
					found= true;
				}
				else
				{
					noMatch = ! ( gmh.Compare(propertyName , "browsableschemas" ) == 0 );

					if  (!noMatch)
					{	value= U;
						found= true;
					}
					else
					{
						noMatch = ! ( gmh.Compare(propertyName , "format" ) == 0 );

						if  (!noMatch)
						{	value= f;
							found= true;
						}
						else
						{
							noMatch = ! ( gmh.Compare(propertyName , "maxrows" ) == 0 );

							if  (!noMatch)
							{	value= gma;
								found= true;
							}
							else
							{
								noMatch = ! ( gmh.Compare(propertyName , "pseudocolumns" ) == 0 );

								if  (!noMatch)
								{	value= this.o;
									found= true;
								}
								else
								{
									noMatch = ! ( gmh.Compare(propertyName , "sslservercert" ) == 0 );

									if  (!noMatch)
									{	value= this.Z;
										found= true;
									}
									else
									{
										noMatch = ! ( gmh.Compare(propertyName , "timeout" ) == 0 );

										if  (!noMatch)
										{	value= gmf;
											found= true;
										}
										else
										{
											noMatch = ! ( gmh.Compare(propertyName , "uri" ) == 0 );

											if  (!noMatch)
											{	value= qq;
												found= true;
											}
											else
											{
												noMatch = ! ( gmh.Compare(propertyName , "verbosity" ) == 0 );

												if  (!noMatch)
												{	value= qp;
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
		public override bool tr  (string propertyName , object value)
		{
			bool found;
			bool noMatch = ! ( gmh.Compare(propertyName , "authscheme" ) == 0 );

			if  (!noMatch)
			{	this.K = Convert.ToString (value);
				found= true;
			}
			else
			{
				noMatch = ! ( gmh.Compare(propertyName , "authtoken" ) == 0 );

				if  (!noMatch)
				{	q = Convert.ToString (value);
					found= true;
				}
				else
				{
					noMatch = ! ( gmh.Compare(propertyName , "browsableschemas" ) == 0 );

					if  (!noMatch)
					{	U = Convert.ToString (value);
						found= true;
					}
					else
					{
						noMatch = ! ( gmh.Compare(propertyName , "format" ) == 0 );

						if  (!noMatch)
						{	f = Convert.ToString (value);
							found= true;
						}
						else
						{
							noMatch = ! ( gmh.Compare(propertyName , "maxrows" ) == 0 );

							if  (!noMatch)
							{	gma = Convert.ToInt32 (value);
								found= true;
							}
							else
							{
								noMatch = ! ( gmh.Compare(propertyName , "pseudocolumns" ) == 0 );

								if  (!noMatch)
								{	this.o = Convert.ToString (value);
									found= true;
								}
								else
								{
									noMatch = ! ( gmh.Compare(propertyName , "sslservercert" ) == 0 );

									if  (!noMatch)
									{	this.Z = Convert.ToString (value);
										found= true;
									}
									else
									{
										noMatch = ! ( gmh.Compare(propertyName , "timeout" ) == 0 );

										// The same Convert.ToInt32 rules apply here. A non-numeric
										// or out-of-range value leaves gmf unchanged, and null
										// sets it to 0.
										if  (!noMatch)
										{	gmf = Convert.ToInt32 (value);
											found= true;
										}
										else
										{
											noMatch = ! ( gmh.Compare(propertyName , "uri" ) == 0 );

											if  (!noMatch)
											{	qq = Convert.ToString (value);
												found= true;
											}
											else
											{
												noMatch = ! ( gmh.Compare(propertyName , "verbosity" ) == 0 );

												if  (!noMatch)
												{	qp = Convert.ToString (value);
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
		    public override  string  zt  (string qualifier)
		    {
				string name;
				// zt maps either the compact or the spaced spelling to the spaced display name
				// used by zb and zh.
				bool noMatch = gmh.Compare(qualifier , "AuthScheme") != 0 && gmh.Compare(qualifier , "Auth Scheme") != 0;

				if  (!noMatch)
				{	name= "Auth Scheme";
				}
				else
				{
					noMatch = gmh.Compare(qualifier , "AuthToken") != 0 && gmh.Compare(qualifier , "Auth Token") != 0;

					if  (!noMatch)
					{	name= "Auth Token";
					}
					else
					{
						noMatch = gmh.Compare(qualifier , "BrowsableSchemas") != 0 && gmh.Compare(qualifier , "Browsable Schemas") != 0;

						if  (!noMatch)
						{	name= "Browsable Schemas";
						}
						else
						{
							noMatch = gmh.Compare(qualifier , "Format") != 0 && gmh.Compare(qualifier , "Format") != 0;

							if  (!noMatch)
							{	name= "Format";
							}
							else
							{
								noMatch = gmh.Compare(qualifier , "MaxRows") != 0 && gmh.Compare(qualifier , "Max Rows") != 0;

								if  (!noMatch)
								{	name= "Max Rows";
								}
								else
								{
									noMatch = gmh.Compare(qualifier , "PseudoColumns") != 0 && gmh.Compare(qualifier , "Pseudo Columns") != 0;

									if  (!noMatch)
									{	name= "Pseudo Columns";
									}
									else
									{
										noMatch = gmh.Compare(qualifier , "SSLServerCert") != 0 && gmh.Compare(qualifier , "SSL Server Cert") != 0;

										if  (!noMatch)
										{	name= "SSL Server Cert";
										}
										else
										{
											noMatch = gmh.Compare(qualifier , "Timeout") != 0 && gmh.Compare(qualifier , "Timeout") != 0;

											if  (!noMatch)
											{	name= "Timeout";
											}
											else
											{
												noMatch = gmh.Compare(qualifier , "URI") != 0 && gmh.Compare(qualifier , "URI") != 0;

												if  (!noMatch)
												{	name= "URI";
												}
												else
												{
													noMatch = gmh.Compare(qualifier , "Verbosity") != 0 && gmh.Compare(qualifier , "Verbosity") != 0;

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
		 /// object's current values. The presence check goes through YW.hd and the insert through
		 /// YW.hz, each taking the compact name.
		 /// </summary>
		 public override void  zO  (pma properties)
		{
			bool present  = properties.ContainsKey(YW.hd("AuthScheme"));

			if(!present)
			properties.aw(YW.hz("AuthScheme"), this.K.ToString());
			present  = properties.ContainsKey(YW.hd("AuthToken"));

			if(!present)
			properties.aw(YW.hz("AuthToken"), q.ToString());
			present  = properties.ContainsKey(YW.hd("BrowsableSchemas"));

			if(!present)
			properties.aw(YW.hz("BrowsableSchemas"), U.ToString());
			present  = properties.ContainsKey(YW.hd("Format"));

			if(!present)
			properties.aw(YW.hz("Format"), f.ToString());
			present  = properties.ContainsKey(YW.hd("MaxRows"));

			// Integer settings are written as text, for example the default -1 becomes "-1" and 60
			// becomes "60".
			if(!present)
			properties.aw(YW.hz("MaxRows"), gma.ToString());
			present  = properties.ContainsKey(YW.hd("PseudoColumns"));

			if(!present)
			properties.aw(YW.hz("PseudoColumns"), this.o.ToString());
			present  = properties.ContainsKey(YW.hd("SSLServerCert"));

			if(!present)
			properties.aw(YW.hz("SSLServerCert"), this.Z.ToString());
			present  = properties.ContainsKey(YW.hd("Timeout"));

			if(!present)
			properties.aw(YW.hz("Timeout"), gmf.ToString());
			present  = properties.ContainsKey(YW.hd("URI"));

			if(!present)
			properties.aw(YW.hz("URI"), qq.ToString());
			present  = properties.ContainsKey(YW.hd("Verbosity"));

			if(!present)
			properties.aw(YW.hz("Verbosity"), qp.ToString());
		}

		#endregion // Members
	}

	#endregion

}
