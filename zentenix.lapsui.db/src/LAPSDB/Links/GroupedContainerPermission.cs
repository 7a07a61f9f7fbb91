/*
 * Attributes attach display metadata to members of the PermissionGroup and ContainerPermission
 * enums: language keys, an icon, a sort order and behaviour flags. Two static methods read these
 * attributes by reflection and return them keyed by enum value and sorted by Order.
 * GetAllGroupsWithAttributes lists the groups, and GetAllGroupedPermissionsWithAttributes lists
 * the permissions inside one group. The extension methods treat ContainerPermission values as bit
 * sets and test which bits a user's combined permissions contain.
 */
using zentenix.log;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace zentenix.lapsui.db.LAPSDB.Links
{
    /// <summary>
    /// Metadata for one enum member. NameKey and DescriptionKey are language keys, and Order sets
    /// the position in the sorted results of the lookup methods below.
    /// </summary>
    public class ContainerPermissionAttribute: Attribute
    {
        public string NameKey { get; private set; }
        public string DescriptionKey { get; private set; }
        public string Icon { get; private set; }

        public int Order { get; private set; }

        public PermissionFlags Flags { get; private set; }

        /// <summary>
        /// These bits can be combined on one attribute, so Advanced | RequiresJustification is
        /// stored as 2 | 4 = 6.
        /// </summary>
        [Flags]
        public enum PermissionFlags : int
        {
            None = 0,
            Hidden = 1,
            Advanced = 2,
            RequiresJustification = 4,
            RequiresAuthorisation = 8,
        }

        public ContainerPermissionAttribute(string nameKey, string descriptionKey, int order, string icon = "", PermissionFlags flags = PermissionFlags.None)
        {
            NameKey = nameKey;
            DescriptionKey = descriptionKey;
            Icon = icon;
            Order = order;
            Flags = flags;
        }

        /// <summary>
        /// The description key is derived from the shared key by appending "_Desc", so a shared key
        /// of "Read" gives the keys "Read" and "Read_Desc".
        /// </summary>
        public ContainerPermissionAttribute(string sharedKey, int order, string icon = "", PermissionFlags flags = PermissionFlags.None): this(sharedKey, sharedKey + "_Desc", order, icon, flags)
        {
        }
    }

    /// <summary>
    /// Adds the PermissionGroup that a ContainerPermission member belongs to.
    /// GetAllGroupedPermissionsWithAttributes filters on this group.
    /// </summary>
    public class GroupedContainerPermissionAttribute: ContainerPermissionAttribute
    {
        public PermissionGroup Group { get; private set; }

        public GroupedContainerPermissionAttribute(string nameKey, string descriptionKey, PermissionGroup group, int order, string icon = "", PermissionFlags flags = PermissionFlags.None): base(nameKey, descriptionKey, order, icon, flags)
        {
            Group = group;
        }
        
        public GroupedContainerPermissionAttribute(string sharedKey, PermissionGroup group, int order, string icon = "", PermissionFlags flags = PermissionFlags.None): this(sharedKey, sharedKey + "_Desc", group, order, icon, flags)
        {
        }

        /// <summary>
        /// Finds each PermissionGroup member that carries a ContainerPermissionAttribute, or a
        /// subclass of it, and returns the attributes sorted ascending by Order. If any step
        /// throws, the exception is logged and an empty map is returned, so callers never see the
        /// exception.
        /// </summary>
        public static IReadOnlyDictionary<PermissionGroup, ContainerPermissionAttribute> GetAllGroupsWithAttributes()
        {
            Dictionary<PermissionGroup, ContainerPermissionAttribute> foundAttributes = new Dictionary<PermissionGroup, ContainerPermissionAttribute>();

            try
            {
                Type permissionType = typeof(PermissionGroup);
                // On an enum type, GetMembers also returns public members inherited from Enum and
                // Object. The DeclaringType filter keeps only members the enum declares itself,
                // and members without the attribute are skipped below.
                foreach (MemberInfo member in permissionType.GetMembers().Where(m => m.DeclaringType == permissionType))
                {
                    Attribute attribute = member.GetCustomAttribute(typeof(ContainerPermissionAttribute), false);
                    if (attribute != null)
                    {
                        // The value is recovered by parsing the member's name, so each attributed
                        // name maps to the value it declares.
                        PermissionGroup groupValue = (PermissionGroup)Enum.Parse(typeof(PermissionGroup), member.Name);
                        ContainerPermissionAttribute permissionAttribute = (ContainerPermissionAttribute)attribute;
                        // Add throws on a key that is already present. If two attributed names
                        // share one value, the catch below returns an empty map.
                        foundAttributes.Add(groupValue, permissionAttribute);
                    }
                    
                }

                // The map is rebuilt from the sequence sorted by Order, so the entries are
                // inserted in ascending Order.
                foundAttributes = foundAttributes.OrderBy(p => p.Value.Order).ToDictionary(p => p.Key, p => p.Value);

                return foundAttributes;

            } catch (Exception x)
            {
                Log.WriteException("Exception parsing Container Permission Group Attributes.", x);
                return new Dictionary<PermissionGroup, ContainerPermissionAttribute>();
            }
        }

        /// <summary>
        /// Works like GetAllGroupsWithAttributes for ContainerPermission members, but counts only
        /// the GroupedContainerPermissionAttribute and keeps only members whose Group equals the
        /// argument. A plain ContainerPermissionAttribute on a permission is ignored here.
        /// </summary>
        public static IReadOnlyDictionary<ContainerPermission, GroupedContainerPermissionAttribute> GetAllGroupedPermissionsWithAttributes(PermissionGroup group)
        {
            Dictionary<ContainerPermission, GroupedContainerPermissionAttribute> foundAttributes = new Dictionary<ContainerPermission, GroupedContainerPermissionAttribute>();
            try
            {
                Type permissionType = typeof(ContainerPermission);
                foreach (MemberInfo member in permissionType.GetMembers().Where(m=>m.DeclaringType==permissionType))
                {
                    Attribute attribute = member.GetCustomAttribute(typeof(GroupedContainerPermissionAttribute), false);
                    if (attribute != null)
                    {
                        ContainerPermission permissionValue = (ContainerPermission)Enum.Parse(typeof(ContainerPermission), member.Name);
                        GroupedContainerPermissionAttribute permissionAttribute = (GroupedContainerPermissionAttribute)attribute;
                        if (permissionAttribute.Group == group)
                        {
                            foundAttributes.Add(permissionValue, permissionAttribute);
                        }
                    }
                }

                foundAttributes = foundAttributes.OrderBy(p => p.Value.Order).ToDictionary(p => p.Key, p => p.Value);
                
                return foundAttributes;

            }
            catch (Exception x)
            {
                Log.WriteException("Exception parsing Container Permission Attributes.", x);
                return new Dictionary<ContainerPermission, GroupedContainerPermissionAttribute>();
            }
        }
    }

    public static class ContainerPermissionExtensions
    {
        /// <summary>
        /// True only when every bit of permissionToCheck is present. With a user value of 0b0110,
        /// checking 0b0010 gives true and checking 0b0011 gives false. Checking a zero value always
        /// gives true.
        /// </summary>
        public static bool IsGranted(this ContainerPermission userPermissions, ContainerPermission permissionToCheck)
        {
            return (userPermissions & permissionToCheck) == permissionToCheck;
        }

        public static bool IsSet(this ContainerPermission userPermissions, ContainerPermission permissionToCheck)
        {
            return userPermissions.IsGranted(permissionToCheck);
        }

        /// <summary>
        /// The exact negation of IsGranted: true when at least one bit of permissionToCheck is
        /// missing from userPermissions.
        /// </summary>
        public static bool IsDenied(this ContainerPermission userPermissions, ContainerPermission permissionToCheck)
        {
            return (userPermissions & permissionToCheck) != permissionToCheck;
        }

        public static bool IsNotSet(this ContainerPermission userPermissions, ContainerPermission permissionToCheck)
        {
            return userPermissions.IsDenied(permissionToCheck);
        }

        /// <summary>
        /// The language key of a single permission: the NameKey of the member carrying its
        /// GroupedContainerPermission attribute. The enum holds alias names for the same values,
        /// so ToString() may give any of them; other values fall back to "containerUsers_Permission_" + ToString().
        /// </summary>
        public static string NameKey(this ContainerPermission permission)
        {
            // Scans the enum's public static fields, which are its named values. It returns the
            // key of the first attributed field whose value equals the argument, so a combined
            // value matches only if some field declares exactly that value.
            foreach (FieldInfo field in typeof(ContainerPermission).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                GroupedContainerPermissionAttribute attribute = field.GetCustomAttribute<GroupedContainerPermissionAttribute>(false);
                if (attribute != null && (ContainerPermission)field.GetValue(null) == permission)
                    return attribute.NameKey;
            }
            return "containerUsers_Permission_" + permission.ToString();
        }

        public static bool IsAtLeastOneGranted(this ContainerPermission userPermissions, ContainerPermission permissionToCheck)
        {
            // True when the two values share any bit. A user value of 0b0100 checked against
            // 0b0110 gives 4 > 0, so true. Unlike IsGranted, checking zero gives false.
            return (((long)userPermissions) & ((long)permissionToCheck)) > 0;
        }
    }
}
