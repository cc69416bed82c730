/*
 * Runs Unity's NAT connection test and records whether NAT punchthrough should be used. Start
 * begins a fresh test, and Update polls the result every frame until a definite status arrives,
 * then disables itself. Punchthrough-capable and limited statuses set useNat. Undetermined keeps
 * polling, and any other status ends the test with useNat left false.
 */
using UnityEngine;
 
public class NATConnectionTest : MonoBehaviour {
    
    public bool doneTesting = false;
    public bool useNat = false;
    public string testStatus = "Testing network connection capabilities.";
    public string testMessage = "Test in progress";
    public ConnectionTesterStatus connectionTestResult = ConnectionTesterStatus.Undetermined;
     
    void Start() {
        
      // Passing true forces a new test instead of reusing an earlier result.
      Network.TestConnectionNAT(true);
    }

	void Update () {
		// Once a result is final, the component disables itself so polling stops.
		if (doneTesting) { enabled=false; return;}
		
		connectionTestResult = Network.TestConnectionNAT();
		
		// Limited punchthrough still sets useNat; only the message differs.
		if (connectionTestResult == ConnectionTesterStatus.LimitedNATPunchthroughPortRestricted) {
			testMessage = "Limited NAT punchthrough capabilities. Cannot connect to all types of NAT servers. Running a server is ill advised as not everyone can connect.";
			Debug.Log("[NAT TEST] "+testMessage);
            useNat = true;
            doneTesting = true;
		} else if (connectionTestResult == ConnectionTesterStatus.LimitedNATPunchthroughSymmetric) {
			testMessage = "Limited NAT punchthrough capabilities. Cannot connect to all types of NAT servers. Running a server is ill advised as not everyone can connect.";
			Debug.Log("[NAT TEST] "+testMessage);
            useNat = true;
            doneTesting = true;
		} else if (connectionTestResult == ConnectionTesterStatus.NATpunchthroughAddressRestrictedCone) {
			testMessage = "NAT punchthrough capable. Can connect to all servers and receive connections from all clients. Enabling NAT punchthrough functionality.";
			Debug.Log("[NAT TEST] "+testMessage);
            useNat = true;
            doneTesting = true;
		} else if (connectionTestResult == ConnectionTesterStatus.NATpunchthroughFullCone) {
			testMessage = "NAT punchthrough capable. Can connect to all servers and receive connections from all clients. Enabling NAT punchthrough functionality.";
			Debug.Log("[NAT TEST] "+testMessage);
            useNat = true;
            doneTesting = true;
		} else if(connectionTestResult == ConnectionTesterStatus.Undetermined) {
			testMessage = "Undetermined NAT capabilities";
		} else {
			testMessage = "Unhandled connection status: "+connectionTestResult;
			Debug.LogError("[NAT TEST] unhandled connection status: "+connectionTestResult);
			doneTesting = true;
		}
	}
}
