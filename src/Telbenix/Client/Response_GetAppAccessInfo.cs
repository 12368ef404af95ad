namespace Telbenix.Client
{
    public class Response_GetAppAccessInfo
    {
        public enum ResultCode
        {
            // 성공
            SUCCESS = 200,
        }

        /// <summary>
        /// The top-level code is an HTTP-style 200 on success, while the nested data code uses 1
        /// for success and 2 for failure.
        /// </summary>
        public int return_code;                 // 연산 결과 코드 
        public string return_message = string.Empty;      // 연산 결과 메시지 

        // data
        public Data data = new Data();

        public class Data
        {
            public enum ResultCode
            {
                // 성공
                SUCCESS = 1,

                // 실패
                FAILED = 2,
                
            }

            public int result_code;              // 출력 결과 코드           
            public string result_message = string.Empty;   // 출력 결과 메시지 

            public string access_host = string.Empty;     // 호스트    
            /// <summary>
            /// Nullable, so a JSON null deserializes without error.
            /// </summary>
            public int? access_port = 0;     // 포트    
        }
    }
}
