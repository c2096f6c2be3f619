/*
 * Data shapes held in public fields and nested inside RESTData, suited to JSON conversion through
 * RESTClient.Deserialize. Techs, domains and rights are gathered into TechGroup, DomainGroup and
 * RightGroup, and TechGroupRightGroupDomainGroup ties one group of each kind together.
 * TechRightDomainReport is a flat row of the same ids and names. Each type that overrides Equals
 * compares only its integer id and returns that id as its hash code, so these objects can serve as
 * keys in hash sets and dictionaries. Beyond that, the only behaviour is the SimpleReturn success
 * helper.
 */
using System;
using System.Collections.Generic;

namespace Telreria
{
    public class RESTData
    {
        /// <summary>
        /// Result of an operation: a success flag, an error number, status and message text, and an
        /// id.
        /// </summary>
        public class SimpleReturn
        {
            public bool Success;
            public int Error;
            public string Status;
            public string Message;
            public int Id;
            /// <summary>
            /// Sets the success values in place and returns the same object, so new
            /// SimpleReturn().AllGood() builds a success result in one expression.
            /// </summary>
            public SimpleReturn AllGood()
            {
                Success = true;
                Error = 0;
                Status = "Success";
                Message = "Success";
                Id = 0;
                return this;
            }    
        }
        public class TechGroup
        {
            public string Name;
            public int TechGroupId;
            /// <summary>
            /// Null until set, so code that reads Members must allow for null.
            /// </summary>
            public List<Tech> Members = null;      //the list members... (a list of groups will be $expanded rather than listed)
            /// <summary>
            /// Two TechGroups are equal when their TechGroupId values match, whatever their names
            /// or members. Null or any other type falls back to reference equality, which gives
            /// false.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (obj is TechGroup)
                {
                    return TechGroupId == ((TechGroup)obj).TechGroupId;
                }
                return base.Equals(obj);
            }
            /// <summary>
            /// Returns the id itself, so equal objects get equal hash codes. Unset ids are all 0,
            /// so new objects count as equal to each other until an id is assigned.
            /// </summary>
            public override int GetHashCode()
            {
                return TechGroupId;
            }
        }
        public class DomainGroup
        {
            public string Name;
            public int DomainGroupId;
            public List<Domain> Members = null;      //the list members... (a list of groups will be $expanded rather than listed)
            /// <summary>
            /// Same id-only equality as TechGroup, based on DomainGroupId.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (obj is DomainGroup)
                {
                    return DomainGroupId == ((DomainGroup)obj).DomainGroupId;
                }
                return base.Equals(obj);
            }
            public override int GetHashCode()
            {
                return DomainGroupId;
            }
        }
        public class Right
        {
            public string ADGroupName;  //NO ADGROUP MEANS THAT THIS IS A PERSONAL RIGHT FROM THE TECH ITSELF.

            public string Description;  //used if ADGroupName is not used or does not exist
            public int RightId;


            //Active Directory
            public string AccountType;

            /// <summary>
            /// Same id-only equality, based on RightId; ADGroupName and Description play no part in
            /// it.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (obj is Right)
                {
                    return RightId == ((Right)obj).RightId;
                }
                return base.Equals(obj);
            }
            public override int GetHashCode()
            {
                return RightId;
            }
        }
        public class RightGroup
        {
            public string Name;
            public string Description;
            public int RightGroupId;
            public List<Right> Members = null;    // (a list of groups will be $expanded rather than listed)
            /// <summary>
            /// Same id-only equality, based on RightGroupId.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (obj is RightGroup)
                {
                    return RightGroupId == ((RightGroup)obj).RightGroupId;
                }
                return base.Equals(obj);
            }
            public override int GetHashCode()
            {
                return RightGroupId;
            }
        }
        public class Tech
        {
            public string Name;         //Name of Tech
            public string FirstName;
            public string LastName;
            public int TechId;
            
            public string PublicKey;    //public key for RSA encryption
            
            public string Status;   //Ok, Disabled   (Archived just doesn't show up by default)

            public string UserNameAddon;

            /// <summary>
            /// Holds names of AD groups and is null unless filled.
            /// </summary>
            public List<string> ADGroups;

            /// <summary>
            /// Same id-only equality, based on TechId.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (obj is Tech)
                {
                    return TechId == ((Tech)obj).TechId;
                }
                return base.Equals(obj);
            }
            public override int GetHashCode()
            {
                return TechId;
            }
        }

        /// <summary>
        /// An account record tied to a TechId and to a domain by guid, id or name.
        /// </summary>
        public class AccountInfo
        {
            public int TechId;
            public string DomainGuid;
            /// <summary>
            /// this is the domain id. if this is set to -1, then do not lookup by guid
            /// </summary>
            public int DomainId;

            /// <summary>
            /// if we need to index data off of 1.0.2 client, just us the domain name
            /// </summary>
            public string DomainName;

            public string MachineName;
            public string FriendlyName;
            public string RmmName;
            public string EncryptedPassword;
            public string EncryptedUserName;
            /// <summary>
            /// LocalMachineAccount and AccountType are separate fields, and nothing here keeps them
            /// in step.
            /// </summary>
            public bool LocalMachineAccount;
            public string AccountType;
            public bool Error;
            public DateTime CreatedDateTime;
        }

        /// <summary>
        /// Has the same fields as AccountInfo apart from DomainId and AccountType, plus
        /// ArchivedDateTime.
        /// </summary>
        public class ArchiveAccountInfo
        {
            public int TechId;
            public string DomainGuid;
            public string DomainName;

            public string MachineName;
            public string FriendlyName;
            public string RmmName;
            public string EncryptedPassword;
            public string EncryptedUserName;
            public bool LocalMachineAccount;
            public bool Error;
            public DateTime ArchivedDateTime;
            public DateTime CreatedDateTime;
        }

        public class Domain
        {
            public int DomainId;
            public string DomainGuid;
            public string FriendlyName;
            public string RmmName;
            public string Name;
            public string Status;
            public DateTime MachineDateTime;
            public string MachineName;
            public bool LocalMachineAccounts;
            public string AccountType;

            public int Hour24ToRun;  //used to run this around 3am
            public int MinuteToRun;  //not really needed, but can randomly place the update in the list of machines to update in the hour.

            public List<Machine> Machines;

            public string Version;

            public string OU;

            public string UserName;
            public string DisplayName;
            public string AccountDescription;

            /// <summary>
            /// Can be passed to the PasswordGenerator constructor; if it is null, the generator
            /// keeps its defaults.
            /// </summary>
            public PasswordCriteria PasswordCriteria;

            /// <summary>
            /// Same id-only equality, based on DomainId; the machine list and settings play no
            /// part.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (obj is Domain)
                {
                    return DomainId == ((Domain)obj).DomainId;
                }
                return base.Equals(obj);
            }
            public override int GetHashCode()
            {
                return DomainId;
            }

        }

        /// <summary>
        /// Connects two domains and names each side both by guid and by id.
        /// </summary>
        public class DomainLink
        {
            public string FromDomainGuid;
            public string ToDomainGuid;

            public int FromDomainId;
            public int ToDomainId;
        }

        public class DomainCall
        {
            public string URL;
            public int MinutesBetween;
        }

        public class DomainStatus
        {
            public string Status;
            public DateTime MachineDateTime;
            public DateTime CentralHostDateTime;
        }

        public class Machine
        {
            public string MachineName;
            public List<string> Addresses;

            public string RmmName;
            public string FriendlyName;
        }

        public class Client
        {

            public Guid ClientGuid;
            public string Status;
            public string Name;
            public string UserNameAddon;
            public int ActiveTechCount;
            public int ActiveDomainCount;
            public int DefinedRightsCount;
            public int GlobalPasswordCount;
        }

        /// <summary>
        /// Read by PasswordGenerator, which clamps Length to the range 8 to 256 and uses all four
        /// sets if every Include set flag is false. A criteria object with all default values
        /// therefore gives 8 characters from every set, with look-alikes removed and no dashes.
        /// </summary>
        public class PasswordCriteria
		{
            public int Length;
            public bool IncludeSimilarCharacters;
            public bool IncludeSymbols;
            public bool IncludeNumbers;
            public bool IncludeUpperCase;
            public bool IncludeLowerCase;
            public bool IncludeDashes;
        }

        /// <summary>
        /// Ties one TechGroup, one RightGroup and one DomainGroup together by object reference.
        /// </summary>
        public class TechGroupRightGroupDomainGroup
        {
            public string Name;
            public string Description;
            public int TechGroupRightGroupDomainGroupId;

            public DomainGroup domaingroup;

            public TechGroup techgroup;

            public RightGroup rightgroup;

            /// <summary>
            /// Equality uses only TechGroupRightGroupDomainGroupId, not the three linked groups.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (obj is TechGroupRightGroupDomainGroup)
                {
                    return TechGroupRightGroupDomainGroupId == ((TechGroupRightGroupDomainGroup)obj).TechGroupRightGroupDomainGroupId;
                }
                return base.Equals(obj);
            }
            public override int GetHashCode()
            {
                return TechGroupRightGroupDomainGroupId;
            }
        }

        public class TechPassword
        {
            public int TechPasswordId;
            public string Name;
            public string Site;
            public string Description;
            public string EncryptedPassword;
            public string EncryptedUserName;
            public DateTime CreatedDateTime;
        }

        /// <summary>
        /// Has the same fields as TechPassword plus ArchivedDateTime.
        /// </summary>
        public class TechPasswordArchive
        {
            public int TechPasswordId;
            public string Name;
            public string Site;
            public string Description;
            public string EncryptedPassword;
            public string EncryptedUserName;
            public DateTime CreatedDateTime;
            public DateTime ArchivedDateTime;
        }

        /// <summary>
        /// Has the same fields as TechPassword, keyed by ClientPasswordId.
        /// </summary>
        public class ClientPassword
        {
            public int ClientPasswordId;
            public string Name;
            public string Site;
            public string Description;
            public string EncryptedPassword;
            public string EncryptedUserName;
            public DateTime CreatedDateTime;
        }

        /// <summary>
        /// One flat row that joins a tech, a domain and a right with the group of each and the
        /// linking entry, by both id and name. Unlike the group types it has no Equals override, so
        /// rows compare by reference.
        /// </summary>
        public class TechRightDomainReport
        {
            public int TechId;
            public string TechName;
            public string TechGroupName;
            public int TechGroupId;

            public int DomainId;
            public string DomainName;
            public string DomainGroupName;
            public int DomainGroupId;

            public int RightId;
            public string RightName;
            public string RightGroupName;
            public int RightGroupId;

            public string TechGroupRightGroupDomainGroupName;
            public int TechGroupRightGroupDomainGroupId;
 
            public bool SetOnDomain;
        }
    }
}
