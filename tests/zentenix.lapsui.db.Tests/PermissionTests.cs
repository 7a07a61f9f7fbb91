/*
 * Tests, on the shared "Database" file, how container permissions reach child containers and group
 * members, and how the container tree is loaded per user. xUnit creates a new instance for each
 * Fact, so the constructor runs before every test against the same database. It imports a
 * seven-node tree, inserts alice, the Readers group and bob, and links bob to the group. It then
 * gives alice rights on A and the group a right on B1. The tests read these back through the
 * permission queries and the tree loaders.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;
using zentenix.lapsui.db.LAPSDB.ActiveDirectory;
using zentenix.lapsui.db.LAPSDB.Links;

namespace zentenix.lapsui.db.Tests
{
    /// <summary>
    /// Users, a group and a small container tree, with permissions given through UpdatePermissions
    /// and read back through the permission and container-tree queries.
    /// </summary>
    [Collection("Database")]
    public class PermissionTests
    {
        /// <summary>
        /// Alice's rights on container A in the base setup.
        /// </summary>
        private const ContainerPermission AliceRights = ContainerPermission.ReadPasswords | ContainerPermission.ReadComputerInfo;

        /// <summary>
        /// The tree: root has children A and B; A has A1 and A2; A2 has X; B has B1.
        /// </summary>
        private readonly ADContainerTree _root, _a, _a1, _a2, _a2x, _b, _b1;
        private readonly User _alice, _group, _bob;

        public PermissionTests(DatabaseFixture fixture)
        {
            // Points DatabaseSettings at the fixture's file before any query runs.
            fixture.Use();
            // Every GUID starts with "perm-", which keeps these rows apart from other tests' rows
            // in the shared database.
            string p = "perm-";
            _root = Tree(p + "root", "DC=perm,DC=lan",
                _a = Tree(p + "a", "OU=A,DC=perm,DC=lan",
                    _a1 = Tree(p + "a1", "OU=A1,OU=A,DC=perm,DC=lan"),
                    _a2 = Tree(p + "a2", "OU=A2,OU=A,DC=perm,DC=lan",
                        _a2x = Tree(p + "a2x", "OU=X,OU=A2,OU=A,DC=perm,DC=lan"))),
                _b = Tree(p + "b", "OU=B,DC=perm,DC=lan",
                    _b1 = Tree(p + "b1", "OU=B1,OU=B,DC=perm,DC=lan")));
            // Seven containers are built above (root, A, A1, A2, X, B, B1), and the test expects
            // ImportStructure to return that count.
            Assert.Equal(7, _root.ImportStructure());

            _alice = NewUser("alice", User.UserSetting.None, "alice@perm.lan");
            _group = NewUser("Readers", User.UserSetting.IsGroup, null);
            _bob = NewUser("bob", User.UserSetting.AddedFromGroup, "bob@perm.lan");
            // Bob is a member of Readers, so the group's rights on B1 are expected to reach him.
            UserGroup.Link(_bob.UserID, _group.UserID);

            // Alice's rights are set on A only, and the first test expects them to be inherited
            // down to X.
            Assert.True(UserContainer.UpdatePermissions(_a.ContainerID, false, true, new Dictionary<long, ContainerPermission> { { _alice.UserID, AliceRights } }));
            // The group's right is set on B1 alone, so neither B nor the root is covered.
            Assert.True(UserContainer.UpdatePermissions(_b1.ContainerID, false, false, new Dictionary<long, ContainerPermission> { { _group.UserID, ContainerPermission.ReadPasswordWithAuthorisation } }));
        }

        private static ADContainerTree Tree(string guid, string dn, params ADContainerTree[] children)
        {
            // The name is the first RDN without its three-character prefix:
            // "OU=A1,OU=A,DC=perm,DC=lan" gives "A1", and "DC=perm,DC=lan" gives "perm".
            return new ADContainerTree { GUID = guid, Name = dn.Split(',')[0].Substring(3), DistinguishedName = dn, Children = children.ToList() };
        }

        private static User NewUser(string name, User.UserSetting settings, string email)
        {
            // The user's GUID is "perm-user-" followed by the name; Email may be null, as it is
            // for the group.
            User user = new User { Username = name, Domain = "PERM", GUID = "perm-user-" + name, Settings = settings, Email = email };
            Assert.True(user.Insert());
            return user;
        }

        [Fact]
        public void PermissionsReachChildrenAndGroupMembers()
        {
            // Rights set on A are expected on X, two levels below A, and not on B, which lies in a
            // different branch.
            Assert.Equal(AliceRights, UserContainer.GetUserPermissionsByContainer(_alice.UserID, _a2x.ContainerID));
            Assert.Equal(ContainerPermission.None, UserContainer.GetUserPermissionsByContainer(_alice.UserID, _b.ContainerID));
            // Bob holds no direct right; the group's right on B1 is expected to reach him through
            // his membership.
            Assert.Equal(ContainerPermission.ReadPasswordWithAuthorisation, UserContainer.GetUserPermissionsByContainerGuid(_bob.UserID, _b1.GUID));
            Assert.True(UserContainer.UserCanReadContainer(_bob.UserID, _b1.ContainerID));
            // Read access does not go upward, so B, the parent of B1, is not readable by bob.
            Assert.False(UserContainer.UserCanReadContainer(_bob.UserID, _b.ContainerID));
        }

        [Fact]
        public void ReplacingRemovesOthersAndAddingKeepsThem()
        {
            // Read with authorisation is dropped where plain read is held.
            Assert.True(UserContainer.UpdatePermissions(_a.ContainerID, true, false, new Dictionary<long, ContainerPermission> { { _alice.UserID, ContainerPermission.ReadPasswordWithAuthorisation | ContainerPermission.ExpirePasswords } }));
            // Plain ReadPasswords is already held, so ReadPasswordWithAuthorisation is dropped;
            // the merged result keeps AliceRights and adds ExpirePasswords, which also shows on A1
            // below.
            Assert.Equal(AliceRights | ContainerPermission.ExpirePasswords, UserContainer.GetUserPermissionsByContainer(_alice.UserID, _a1.ContainerID));

            // Called with the arguments used for the base setup, this leaves bob as A's only entry
            // and removes alice's rights, as the next two assertions expect.
            Assert.True(UserContainer.UpdatePermissions(_a.ContainerID, false, true, new Dictionary<long, ContainerPermission> { { _bob.UserID, ContainerPermission.ReadComputerInfo } }));
            Assert.Equal(ContainerPermission.None, UserContainer.GetUserPermissionsByContainer(_alice.UserID, _a2x.ContainerID));
            Assert.Equal(ContainerPermission.ReadComputerInfo, UserContainer.GetUserPermissionsByContainer(_bob.UserID, _a2x.ContainerID));

            // With both flags true and no dictionary, the call is expected to throw
            // ArgumentException.
            Assert.Throws<System.ArgumentException>(() => UserContainer.UpdatePermissions(_a.ContainerID, true, true, null));
        }

        [Fact]
        public void UsersHoldingAContainerAreListedWithGroupsAndMembersOnRequest()
        {
            // Only the group, which holds B1 directly, is listed, with its own permission.
            var direct = UserContainer.GetUserPermissionsByContainer(_b1.GUID, true, false);
            Assert.Equal(new[] { _group.UserID }, direct.Select(u => u.UserID));
            Assert.Equal(ContainerPermission.ReadPasswordWithAuthorisation, direct[0].Permissions);

            // With these arguments, the group's members are listed instead, filtered to the given
            // permission, so bob appears.
            var members = UserContainer.GetUserPermissionsByContainer(_b1.GUID, false, true, ContainerPermission.ReadPasswordWithAuthorisation, true);
            Assert.Equal(new[] { _bob.UserID }, members.Select(u => u.UserID));
            // Nobody holds AuthoriseRequests on B1, so the filtered list is empty.
            Assert.Empty(UserContainer.GetUserPermissionsByContainer(_b1.GUID, true, true, ContainerPermission.AuthoriseRequests));
            // Alice is listed on A1 through the rights she holds on the parent A.
            Assert.Equal(new[] { _alice.UserID }, UserContainer.GetUserPermissionsByContainer(_a1.GUID, true, true).Select(u => u.UserID));
        }

        [Fact]
        public void TreeStartsAtTheUsersEntryPoints()
        {
            // Alice's tree starts at A, her entry point, not at the root; at the default depth,
            // A2's children stay null.
            var alice = ADContainerTree.LoadTreeForUser(_alice.UserID);
            Assert.Equal(new[] { _a.GUID }, alice.Select(c => c.GUID));
            Assert.Equal(new[] { _a1.GUID, _a2.GUID }, alice[0].Children.Select(c => c.GUID));
            Assert.Null(alice[0].Children[1].Children);

            // Bob's tree starts at B1, the container that the group holds.
            Assert.Equal(new[] { _b1.GUID }, ADContainerTree.LoadTreeForUser(_bob.UserID).Select(c => c.GUID));

            // No user: every visible container from the roots.
            var all = ADContainerTree.LoadTreeForUser(0).Single(c => c.GUID == _root.GUID);
            Assert.Equal(new[] { _a.GUID, _b.GUID }, all.Children.Select(c => c.GUID));

            // Expanding a container lists the entry points below it.
            Assert.Equal(new[] { _a1.GUID, _a2.GUID }, ADContainerTree.LoadTreeForUser(_alice.UserID, 1, 0, _a.ContainerID).Select(c => c.GUID));
            // Expanding B with no user lists its single child, B1.
            Assert.Equal(new[] { _b1.GUID }, ADContainerTree.LoadTreeForUser(0, 1, 0, _b.ContainerID).Select(c => c.GUID));

            // A selected container deeper than maxDepth is loaded along its branch.
            var selected = ADContainerTree.LoadTreeForUser(_alice.UserID, 2, _a2x.ContainerID);
            // With maxDepth 2, X would be cut off, but because it is the selected container, the
            // branch through A2 is loaded down to it.
            Assert.Equal(_a2x.GUID, selected[0].Children.Single(c => c.GUID == _a2.GUID).Children.Single().GUID);

            Assert.Equal(new[] { _a1.GUID, _a2.GUID }, ADContainerTree.LoadChildren(_a.ContainerID, _alice.UserID, false).Select(c => c.GUID));
            // The branch runs from the root down to the end point: root, A, A2, X.
            Assert.Equal(new[] { _root.GUID, _a.GUID, _a2.GUID, _a2x.GUID }, ADContainerTree.LoadBranchFromEndPoint(_a2x.ContainerID, _alice.UserID).Select(c => c.GUID));
        }
    }
}
